/*
 * Extends a WPF menu item so that it shows a shield adorner when the process runs without admin
 * rights and the item asks for one. A static constructor registers the properties and works out,
 * once for all instances, whether a shield is needed. The shield is added on Loaded, because an
 * adorner layer must exist above the item. Later changes to DesiresShield or ShieldIcon add,
 * remove or rebuild the adorner through property callbacks. The tooltip switches between an
 * elevated and a non-elevated variant.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor.Controls
{
    public class UACShieldMenuItem : MenuItem, INotifyPropertyChanged
    {
        public static readonly DependencyProperty DesiresShieldProperty;
        public static readonly DependencyProperty ShieldIconProperty;
        /// <summary>
        /// Shared by every instance and set only in the static constructor: true when the OS major
        /// version is 6 or higher and the user is not an admin.
        /// </summary>
        private static bool uacsb_needs_shield_display;
        private UACShieldAdorner uacsb_shield_adorner;
        /// <summary>
        /// Records whether the adorner is in the layer, so repeated add or remove calls do nothing.
        /// </summary>
        private bool uacsb_shield_showing;
        private object uacsb_tooltip_elevated;
        private object uacsb_tooltip_not_elevated;

        public bool DesiresShield
        {
            get => (bool)GetValue(DesiresShieldProperty);
            set => SetValue(DesiresShieldProperty, value);
        }

        public ImageSource ShieldIcon
        {
            get => (ImageSource)GetValue(ShieldIconProperty);
            set => SetValue(ShieldIconProperty, value);
        }

        public bool ShowingShield => uacsb_needs_shield_display && DesiresShield;

        public object ToolTipElevated
        {
            get => uacsb_tooltip_elevated;
            set => uacsb_tooltip_elevated = value;
        }

        public object ToolTipNotElevated
        {
            get => uacsb_tooltip_not_elevated;
            set => uacsb_tooltip_not_elevated = value;
        }

        static UACShieldMenuItem()
        {
            // Defaults to true and inherits down the tree, so child items want a shield unless
            // told otherwise.
            DesiresShieldProperty =
                DependencyProperty.Register("DesiresShield", typeof(bool), typeof(UACShieldMenuItem),
                    new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits, OnDesiresShieldChanged));
            // Before major version 6 this returns early, so ShieldIconProperty stays unregistered
            // and the needs-display flag stays false, and no shield is ever shown.
            if (Environment.OSVersion.Version.Major < 6)
            {
                return;
            }

            var imageSource = Utility.ShieldIconImageSource;
            ShieldIconProperty = DependencyProperty.Register("ShieldIcon", typeof(ImageSource), typeof(UACShieldMenuItem),
                new FrameworkPropertyMetadata(imageSource, FrameworkPropertyMetadataOptions.AffectsRender, OnShieldIconChanged));
            uacsb_needs_shield_display = !Utility.IsUserAnAdmin;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Shield setup waits for Loaded, when an adorner layer can be found above the item.
        /// </summary>
        public UACShieldMenuItem() => Loaded += OnLoaded;

        /// <summary>
        /// Builds the adorner lazily with the current ShieldIcon and reuses it afterwards;
        /// OnShieldIconChanged clears it so the next call picks up the new image.
        /// </summary>
        private UACShieldAdorner GetUACShieldAdorner()
        {
            if (uacsb_shield_adorner == null)
            {
                uacsb_shield_adorner = new UACShieldAdorner(this, ShieldIcon);
            }

            return uacsb_shield_adorner;
        }

        /// <summary>
        /// Without either variant set, the plain ToolTip is kept. Otherwise the choice depends only
        /// on DesiresShield, not on actual admin state: false gives ToolTipElevated and true gives
        /// ToolTipNotElevated.
        /// </summary>
        public object GetToolTip()
        {
            if (ToolTipElevated == null && ToolTipNotElevated == null)
            {
                return ToolTip;
            }

            if(!DesiresShield)
            {
                return ToolTipElevated;
            }

            return ToolTipNotElevated;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (ShowingShield)
            {
                ShieldAdormentAdd();
            }

            ToolTip = GetToolTip();
        }

        private void ShieldAdormentAdd()
        {
            if (uacsb_shield_showing)
            {
                return;
            }

            var adornerLayer = AdornerLayer.GetAdornerLayer(this);
            // When no layer is found, the flag stays false, so a later call can try again.
            if (adornerLayer == null)
            {
                return;
            }

            adornerLayer.Add(GetUACShieldAdorner());
            uacsb_shield_showing = true;
        }

        private void ShieldAdormentRemove()
        {
            if(!uacsb_shield_showing)
            {
                return;
            }

            AdornerLayer.GetAdornerLayer(this).Remove(GetUACShieldAdorner());
            uacsb_shield_showing = false;
        }

        private static void OnDesiresShieldChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // The shield is added only when the new value is true and the process needs one; every
            // other case removes it.
            var shieldIcon = (bool)e.NewValue && uacsb_needs_shield_display;
            var uacShieldMenuItem = (UACShieldMenuItem)obj;

            if (shieldIcon)
            {
                uacShieldMenuItem.ShieldAdormentAdd();
            }
            else
            {
                uacShieldMenuItem.ShieldAdormentRemove();
            }

            // The tooltip is refreshed because GetToolTip depends on DesiresShield.
            uacShieldMenuItem.ToolTip = uacShieldMenuItem.GetToolTip();
            uacShieldMenuItem.FirePropertyChangedEvent(nameof(DesiresShield));
        }

        private static void OnShieldIconChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var imageSource = (ImageSource)e.NewValue;

            var uacShieldMenuItem = (UACShieldMenuItem)obj;
            // The old adorner is removed and discarded so that it is rebuilt with the new image,
            // then re-added only if the shield should show.
            uacShieldMenuItem.ShieldAdormentRemove();
            uacShieldMenuItem.uacsb_shield_adorner = null;
            if (uacShieldMenuItem.ShowingShield)
            {
                uacShieldMenuItem.ShieldAdormentAdd();
            }

            uacShieldMenuItem.FirePropertyChangedEvent(nameof(ShieldIcon));
        }

        private void FirePropertyChangedEvent(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
