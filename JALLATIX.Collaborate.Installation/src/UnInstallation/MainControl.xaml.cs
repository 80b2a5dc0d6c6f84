/*
 * First page of the uninstall flow. It only relays its cancel button and OK text block clicks to
 * CancelEvent and ApplyEvent and leaves the actual steps to the subscribers. With no subscriber, a
 * click does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace JALLATIX.Collaborate.Installation.UnInstallation
{
    /// <summary>
    /// Interaction logic for UnInstallControl.xaml
    /// </summary>
    public partial class MainControl : UserControl
    {
        public event Action CancelEvent;
        public event Action ApplyEvent;

        public MainControl()
        {
            InitializeComponent();

            _btn_cancel.Click += (sender, e) =>
            {
                if (CancelEvent != null)
                {
                    CancelEvent();
                }
            };

            _textBlock_ok.MouseUp += (sender, e) =>
            {
                if (ApplyEvent != null)
                {
                    ApplyEvent();
                }
            };
        }
    }
}
