/*
 * Owns the menu-bar status item and rebuilds its whole menu whenever the profile bag raises
 * PropertyChanged. Each rebuild clears the menu, then adds a bold, disabled header, one indented
 * item per profile whose IsConnected is true, and a cached footer made of a separator, an Open
 * item and a Quit item. The status item and footer are created lazily, so nothing appears in the
 * menu bar until RefreshMenu first runs. Open raises OnClick, Quit terminates the application, and
 * disconnect items raise OnClick before passing the click to the profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VELLAREN.Core;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Metrics;
using VELLAREN.OSX.ViewControllers.Model;
using AppKit;
using Foundation;

namespace VELLAREN.OSX.ViewControllers
{
    public class TrayIconController : NSObject
    {
        private readonly ConnectableProfilesBag _connectableProfilesBag;
        private readonly IMetricsClient _metricsClient;
        /// <summary>
        /// Created on first access inside RefreshMenu's main-thread block, so the status item is
        /// built on the main thread.
        /// </summary>
        private readonly Lazy<NSStatusItem> _logoItem;
        /// <summary>
        /// These items are built once and re-added after every clear, so each one's Activated
        /// handler is attached only once.
        /// </summary>
        private readonly Lazy<NSMenuItem[]> _footerMenuItems;

        public event EventHandler OnClick;

        public TrayIconController(IMetricsClient metricsClient, ConnectableProfilesBag connectableProfilesBag) {
            _connectableProfilesBag = connectableProfilesBag;
            _metricsClient = metricsClient;
            
            _logoItem = new Lazy<NSStatusItem>(RenderIcon);
            _footerMenuItems = new Lazy<NSMenuItem[]>(RenderFooterMenuItems);
            
            // A change to any property of the bag triggers a full rebuild, whichever property it
            // is.
            _connectableProfilesBag.PropertyChanged += (s, e) => RefreshMenu();
        }

        /// <summary>
        /// Refreshes or renders the tray icon menu.
        /// </summary>
        public void RefreshMenu() {
            // Marshals the rebuild onto the main thread, where AppKit menus must be changed,
            // whatever thread raised the change.
            InvokeOnMainThread(() => {
                // Clearing first keeps items from piling up across repeated refreshes.
                _logoItem.Value.Menu.RemoveAllItems();
                   
                foreach (var item in RenderConnectedProfilesMenuItems()) {
                    _logoItem.Value.Menu.AddItem(item);
                }

                foreach (var item in _footerMenuItems.Value) {
                    _logoItem.Value.Menu.AddItem(item);
                }
            });
        }

        private NSMenuItem[] RenderConnectedProfilesMenuItems() {
            var connectedProfiles = _connectableProfilesBag.ConnectableProfiles
                .Where(p => p.IsConnected);
            // The header text depends on whether at least one profile is connected, so an empty
            // list still shows a placeholder line.
            var connectedProfilesSectionHeader = RenderConnectedProfilesSectionHeader(connectedProfiles.Any());
            var items = new List<NSMenuItem>();

            items.Add(connectedProfilesSectionHeader);
            items.AddRange(connectedProfiles.Select(profile =>
            {
                var item = new NSMenuItem(profile.Profile.ProfileName)
                {
                AccessibilityIdentifier = $"StatusBar_Disconnect_{profile.Profile.ProfileName}",
                    IndentationLevel = 1
                };

                // Only profiles in the Connected state get a click handler. A profile with
                // IsConnected true but in another state is listed without an action.
                if(profile.State == ConnectionState.Connected) {
                    item.Activated += (sender, e) =>
                    {
                        _metricsClient.RecordAnalytic("CLICK_TRAY_DISCONNECT", 1, "", "");
                        OnClick?.Invoke(this, e);
                        // Analytics and OnClick run before the profile handles the click.
                        profile.HandleButtonClickedAsync();
                    };
                }

                return item;
            }));

            return items.ToArray();
        }

        private NSStatusItem RenderIcon() {
            var item = NSStatusBar.SystemStatusBar.CreateStatusItem(NSStatusItemLength.Variable);
            
            item.HighlightMode = true;
            item.Title = Strings.AppName;
            
            // If the image resource is missing, the item keeps only its title.
            string logoResource = NSBundle.MainBundle.PathForResource("vellaren-16", "png");
            if(logoResource != null)
                item.Button.Image = new NSImage(logoResource);
            
            item.Menu = new NSMenu();

            return item;
        }

        private NSMenuItem[] RenderFooterMenuItems() {
            var openMenuItem = new NSMenuItem(String.Format(Strings.OpenApp_FORMAT, Strings.AppName)){AccessibilityIdentifier = "StatusBar_OpenAppMenuItem"};
            var quitMenuItem = new NSMenuItem(String.Format(Strings.QuitApp_FORMAT, Strings.AppName)){AccessibilityIdentifier = "StatusBar_QuitAppMenuItem"};

            openMenuItem.Activated += (sender, e) =>
            {
                _metricsClient.RecordAnalytic("CLICK_TRAY_ICON", 1, "", "");
                _metricsClient.RecordAnalytic("CLICK_TRAY_OPEN", 1, "", "");
                OnClick?.Invoke(this, e);
            };

            quitMenuItem.Activated += (sender, e) =>
            {
                _metricsClient.RecordAnalytic("CLICK_TRAY_ICON", 1, "", "");
                _metricsClient.RecordAnalytic("CLICK_TRAY_QUIT", 1, "", "");
                QuitApp();
            };
            
            return new NSMenuItem[] {
                NSMenuItem.SeparatorItem,
                openMenuItem,
                quitMenuItem
            };
        }

        private NSMenuItem RenderConnectedProfilesSectionHeader(bool anyConnected) {
            var sectionNameText = 
                anyConnected ? Strings.DisconnectTrayIconSectionName :
                     Strings.ConnectedProfilesListEmptyPlaceholder;
            
            var menuSectionItem = new NSMenuItem(sectionNameText);

            menuSectionItem.AttributedTitle = new NSAttributedString(
                sectionNameText, new NSMutableDictionary() {
                    {NSStringAttributeKey.Font, NSFont.BoldSystemFontOfSize(NSFont.SystemFontSize)}
                });
            
            // The header is disabled so it appears as a label and cannot be clicked.
            menuSectionItem.Enabled = false;
            menuSectionItem.AccessibilityIdentifier = "StatusBar_DefaultLabelItem";

            return menuSectionItem;
        }

        /// <summary>
        /// Quits MelnoRo.
        /// </summary>
        private void QuitApp()
        {
            NSApplication.SharedApplication.Terminate (NSApplication.SharedApplication);
        }
    }
}
