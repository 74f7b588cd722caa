/*
 * Builds the cells of the profile table and passes on selection changes. Each cell is a text field
 * showing a profile's name, taken from the shared data source, and AppKit's selection notification
 * is forwarded to the SelectionChange event.
 */
using System;
using VELLAREN.Core;
using VELLAREN.OSX.ViewControllers.Model;
using AppKit;
using Foundation;

namespace VELLAREN.OSX.Profile
{
    public class ProfileTableDelegate : NSTableViewDelegate
    {
        private ProfileTableDataSource dataSource;

        public ProfileTableDelegate(ProfileTableDataSource source)
        {
            dataSource = source;
        }

        public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
        {
            // Reuses a cell whose identifier matches the column title; a new cell gets that
            // identifier so that later rows can reuse it.
            NSTextField textField = (NSTextField)tableView.MakeView(tableColumn.Title, this);
            if (textField == null)
            {
                textField = new NSTextField();
                textField.Identifier = tableColumn.Title;
                textField.BackgroundColor = NSColor.Clear;
                textField.Bordered = false;
                textField.Selectable = false;
                textField.Editable = false;
            }
            // Only the Profiles column is filled in, and the row indexes the same list that gave
            // the row count.
            if (tableColumn.Title == Strings.Profiles) 
            { 
                textField.StringValue = dataSource.Profiles[(int)row].ProfileName;
            }
            
            return textField;
        }

        /// <summary>
        /// Export binds the method to the Objective-C delegate selector that AppKit calls when the
        /// selection changes.
        /// </summary>
        [Export("tableViewSelectionDidChange:")]
        public override void SelectionDidChange(NSNotification notification)
        {
            SelectionChange();
        }

        public delegate void SelectionChanged();

        public event SelectionChanged SelectionChange;
    }
}
