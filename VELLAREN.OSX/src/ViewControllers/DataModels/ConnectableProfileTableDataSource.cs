/*
 * Supplies an NSTableView with one row per entry in Profiles, showing each profile's name.
 * Profiles must be assigned before the table asks for its row count.
 */
using System;
using System.Collections.Generic;
using AppKit;
using Foundation;
using VELLAREN.OSX.ViewControllers.Model;

namespace VELLAREN.OSX.ViewControllers.DataModels
{
    public class ConnectableProfileTableDataSource : NSTableViewDataSource
    {
        public List<ConnectableProfile> Profiles;

        public override nint GetRowCount (NSTableView tableView)
        {
            return Profiles.Count;
        }

        public override NSObject GetObjectValue(NSTableView tableView, NSTableColumn tableColumn, nint row)
        {
            // Any other column identifier gets null, so that cell receives no value.
            if(tableColumn.Identifier == "ProfileName")
            {
                return new NSString(Profiles[(int)row].Profile.ProfileName);
            }
            return null;
        }
    }
}
