/*
 * Code-behind for a window that draws its own title bar: its handlers minimize, toggle maximize,
 * close and drag the window.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace ADBDeviceManager;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private void WindowDrag_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        // A double-click on the drag area toggles maximize instead of starting a drag.
        if (e.ClickCount == 2)
        {
            MaximizeButton_OnClick(sender, new RoutedEventArgs());
            return;
        }

        // DragMove throws InvalidOperationException when the left button is no longer pressed, and
        // that case is ignored.
        try
        {
            DragMove();
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void MinimizeButton_OnClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeButton_OnClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
