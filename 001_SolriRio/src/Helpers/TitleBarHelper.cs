/*
 * Recolors the main window's caption buttons to suit a light or dark theme and then makes Windows
 * repaint them. ApplySystemThemeToCaptionButtons takes the actual theme of the app's title bar
 * element and passes it to UpdateTitleBar. UpdateTitleBar acts only when the window draws its
 * content into the title bar area. A Default theme is turned into Light or Dark from the system
 * background color before any color is chosen.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using Windows.UI;
using Windows.UI.ViewManagement;
using WinRT.Interop;

namespace SolriRio.Helpers
{
    class TitleBarHelper
    {
        /// <summary>
        /// These are the arguments and message id for WM_ACTIVATE, which is sent below to make the
        /// window redraw its frame.
        /// </summary>
        const int WAINACTIVE = 0;
        const int WAACTIVE = 1;
        const int WMACTIVATE = 0x0006;

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern IntPtr GetActiveWindow();
        public static void UpdateTitleBar(ElementTheme theme)
        {
            if (App.MainWindow.ExtendsContentIntoTitleBar == true)
            {
                if (theme == ElementTheme.Default)
                {
                    // A pure white system background counts as Light; any other color counts as
                    // Dark.
                    theme = new UISettings().GetColorValue(UIColorType.Background) == Colors.White ? ElementTheme.Light : ElementTheme.Dark;
                }

                if (theme == ElementTheme.Default)
                {
                    theme = Application.Current.RequestedTheme == Microsoft.UI.Xaml.ApplicationTheme.Dark ? ElementTheme.Dark : ElementTheme.Light;
                }

                AppWindowTitleBar titleBar = App.MainWindow.AppWindow.TitleBar;

                // Caption buttons
                titleBar.ButtonForegroundColor = theme switch
                {
                    ElementTheme.Light => Colors.Black,
                    ElementTheme.Dark => Colors.White,
                    _ => Colors.Transparent,
                };

                titleBar.ButtonHoverForegroundColor = theme switch
                {
                    ElementTheme.Light => Colors.Black,
                    ElementTheme.Dark => Colors.White,
                    _ => Colors.Transparent,
                };

                // Alpha 51 is 20% of 255 and 102 below is 40%, so hover and pressed states tint
                // the button with translucent black or white.
                titleBar.ButtonHoverBackgroundColor = theme switch
                {
                    ElementTheme.Light => Color.FromArgb(51, 0, 0, 0),
                    ElementTheme.Dark => Color.FromArgb(51, 255, 255, 255),
                    _ => Colors.Transparent,
                };

                titleBar.ButtonPressedBackgroundColor = theme switch
                {
                    ElementTheme.Light => Color.FromArgb(102, 0, 0, 0),
                    ElementTheme.Dark => Color.FromArgb(102, 255, 255, 255),
                    _ => Colors.Transparent,
                };

                // Title bar always transparent
                titleBar.BackgroundColor = Colors.Transparent;

                IntPtr windowHandle = WindowNative.GetWindowHandle(App.MainWindow);

                // Resolve color not update bug of WinUI's caption buttons when theme is changed while window is focused.
                if (windowHandle == GetActiveWindow())
                {
                    // The two messages end in the window's real state: a focused window gets
                    // inactive then active, and an unfocused one gets active then inactive.
                    SendMessage(windowHandle, WMACTIVATE, WAINACTIVE, IntPtr.Zero);
                    SendMessage(windowHandle, WMACTIVATE, WAACTIVE, IntPtr.Zero);
                }
                else
                {
                    SendMessage(windowHandle, WMACTIVATE, WAACTIVE, IntPtr.Zero);
                    SendMessage(windowHandle, WMACTIVATE, WAINACTIVE, IntPtr.Zero);
                }
            }
        }
        public static void ApplySystemThemeToCaptionButtons()
        {
            // Nothing happens when App.AppTitlebar is null or not a FrameworkElement.
            if (App.AppTitlebar is FrameworkElement element)
            {
                UpdateTitleBar(element.ActualTheme);
            }
        }
    }
}
