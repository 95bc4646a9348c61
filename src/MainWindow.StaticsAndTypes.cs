/*
 * Shared statics and small types for the main window: one HTTP client that fails requests after 20
 * seconds, an inheritable icon-scale value, an idle limit, and holders for a held removal and
 * input timing.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;


namespace PokerWaitList
{
    public partial class MainWindow : Window
    {
        private static readonly System.Net.Http.HttpClient cloudHttp = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Defaults to 1.0 and inherits, so a value set on a container reaches every descendant
        /// element unless one sets its own.
        /// </summary>
        public static readonly DependencyProperty ListIconScaleProperty =
            DependencyProperty.RegisterAttached("ListIconScale", typeof(double), typeof(MainWindow),
                new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.Inherits));
        private static readonly TimeSpan IdleLimit = TimeSpan.FromSeconds(20);
        private class HeldRemoval
        {
            public CloudPlayer Player;
            public int Index;
            public Action Restore;
        }

        private struct LastInputInfo
        {
            public uint Size;
            public uint Time;
        }
    }
}
