/*
 * Feeds a single-section NSCollectionView from a filtered snapshot of an observable profile
 * collection, with one ConnectableProfileItemController bound per visible profile. The constructor
 * registers the instance as the collection view's data source, but Data stays empty until
 * RefreshData copies the profiles that pass the filter and asks the view to reload. Later changes
 * to the source collection show up only after another RefreshData call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using VELLAREN.OSX.ViewControllers;
using VELLAREN.OSX.ViewControllers.Model;
using AppKit;
using Foundation;

namespace VELLAREN.OSX.ViewControllers.DataModels
{
    public class ConnectableProfileViewDataSource : NSCollectionViewDataSource
    {
        private AppKit.NSCollectionView ParentCollectionView { get; }
        private readonly string profileViewItemIdentifier;
        
        /// <summary>
        /// This is the snapshot that counts and items are read from, so item indexes refer to this
        /// list rather than to the source collection.
        /// </summary>
        public List<ConnectableProfile> Data { get; set; } = new ();
        
        private readonly ObservableCollection<ConnectableProfile> source;
        private readonly Func<ConnectableProfile, Boolean> filter;
        
        public ConnectableProfileViewDataSource(
            NSCollectionView parent,
            string profileViewItemIdentifier,
            ObservableCollection<ConnectableProfile> source,
            Func<ConnectableProfile, Boolean> filter)
        {
            ParentCollectionView = parent;
            parent.DataSource = this;
            this.profileViewItemIdentifier = profileViewItemIdentifier;

            this.source = source;
            this.filter = filter;
        }

        public override nint GetNumberOfSections(NSCollectionView collectionView) {
            return 1;
        }

        public override nint GetNumberofItems(NSCollectionView collectionView, nint section) {
            return Data.Count;
        }

        public void RefreshData() {
            Data = source.Where(filter)
                .ToList();
            ParentCollectionView.ReloadData();
        }

        public override NSCollectionViewItem GetItem(NSCollectionView collectionView, Foundation.NSIndexPath indexPath) {
            // If the item registered under this identifier is not a
            // ConnectableProfileItemController, that position gets null instead of an item.
            var item = collectionView.MakeItem(profileViewItemIdentifier, indexPath) as ConnectableProfileItemController;
            if(item == null)
                return null;
            
            ConnectableProfile model = Data[(int)indexPath.Item];
            item.BindModel(model);

            return item;
        }
    }
}
