using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JALLATIX.Collaborate.Installation.Themes
{
    /// <summary>
    /// The windows' title bar: title, minimise, close, and dragging the window.
    /// </summary>
    public partial class WinHeaderUControl : UserControl
    {
        private Window _mainWin;

        /// <summary>
        /// Raised by the close button; without a handler the button closes the window.
        /// </summary>
        public event Action CloseEvent;

        public WinHeaderUControl()
        {
            InitializeComponent();
        }

        public void SetMainWin(Window mainWin)
        {
            _mainWin = mainWin;
        }

        public string HeadTitle
        {
            get { return _textBlock_title.Text; }
            set { _textBlock_title.Text = value; }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _mainWin?.DragMove();
        }

        private void _btn_min_Click(object sender, RoutedEventArgs e)
        {
            _mainWin.WindowState = WindowState.Minimized;
        }

        private void _btn_close_Click(object sender, RoutedEventArgs e)
        {
            if (CloseEvent != null)
            {
                CloseEvent();
            }
            else
            {
                _mainWin.Close();
            }
        }
    }
}
