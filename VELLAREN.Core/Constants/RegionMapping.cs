namespace VELLAREN.Core.Constants
{
    /// <summary>
    /// Maps a region to the parent region whose update rollout it follows.
    /// </summary>
    public static class RegionMapping
    {
        /// <summary>
        /// Region → parent region. No region is known here to follow another's rollout, so the table is empty.
        /// </summary>
        private static readonly Dictionary<string, string> ParentRegions = new Dictionary<string, string>();

        /// <summary>A region not in the table (and an empty one) is its own parent.</summary>
        public static string GetParentRegion(string region)
        {
            return region != null && ParentRegions.TryGetValue(region, out string parent) ? parent : region;
        }
    }
}
