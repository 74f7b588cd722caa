/*
 * Supplies the profile table's row count from the Profiles list, and the delegate reads the same
 * list to fill each row.
 */
using System;
using System.Collections.ObjectModel;
using VELLAREN.Core;
using VELLAREN.Core.Metadata;
using VELLAREN.OSX.ViewControllers.Model;
using AppKit;
using Foundation;

namespace VELLAREN.OSX.Profile
{
    public class ProfileTableDataSource : NSTableViewDataSource
    {
        /// <summary>
        /// Must be set before the table asks for its rows.
        /// </summary>
        public ReadOnlyCollection<OvpnConnectionProfile> Profiles;
        public ProfileTableDataSource()
        {
        }

        public override nint GetRowCount(NSTableView tableView)
        {
            return Profiles.Count;
        }
    }
}
