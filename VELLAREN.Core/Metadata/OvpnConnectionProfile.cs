namespace VELLAREN.Core.Metadata
{
    /// <summary>
    /// A stored connection profile: its display name, the user's OpenVPN config and its endpoint id.
    /// </summary>
    public class OvpnConnectionProfile
    {
        public string ProfileName { get; set; }
        public string OvpnConfigFilePath { get; set; }
        public string CvpnEndpointId { get; set; } = "";
    }
}
