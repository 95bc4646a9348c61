using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;


namespace PokerWaitList
{
    public class App : Application
    {
        private Mutex profileMutex;
        private bool ownsProfile;
        private static ToolTip openToolTip;
        // null means tips may appear normally; otherwise this is the quiet point
        private static Point? quietPoint;
        private static FontFamily font;

        // The cursor's position in screen coordinates
        private static Point? CursorOnScreen(object source)
        {
            var visual = source as UIElement;
            if (visual == null || PresentationSource.FromVisual(visual) == null)
            {
                return null;
            }
            return visual.PointToScreen(Mouse.GetPosition(visual));
        }

        private static bool StillQuiet(object source)
        {
            if (!quietPoint.HasValue)
            {
                return false;
            }
            var current = CursorOnScreen(source);
            if (!current.HasValue || (current.Value - quietPoint.Value).Length <= 4)
            {
                return true;
            }
            quietPoint = null;
            return false;
        }

        // A click closes any shown tip and keeps tips from opening until the pointer moves away.
        private static void QuietToolTips(object sender, RoutedEventArgs e)
        {
            if (openToolTip != null)
            {
                openToolTip.IsOpen = false;
            }
            quietPoint = CursorOnScreen(sender);
        }

        public static void HideToolTips()
        {
            if (openToolTip != null)
            {
                openToolTip.IsOpen = false;
            }
        }


        public static FontFamily Font
        {
            get
            {
                return font ?? (font = new FontFamily(
                    new Uri("pack://application:,,,/"),
                    "./Fonts/#Inter, Segoe UI"));
            }
        }

        // Elements keep their own explicit fonts; this is the default for
        // everything else, including text boxes and grids.
        private static void UseAppFont()
        {
            foreach (Type type in new[] { typeof(Window), typeof(ToolTip), typeof(ContextMenu) })
            {
                Control.FontFamilyProperty.OverrideMetadata(type, new FrameworkPropertyMetadata(
                    Font, FrameworkPropertyMetadataOptions.Inherits));
            }
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
        }

        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            App app = new App();
            app.InitializeComponent();
            app.Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            UseAppFont();
            // Hover help stays up for ten seconds
            ToolTipService.ShowDurationProperty.OverrideMetadata(
                typeof(FrameworkElement), new FrameworkPropertyMetadata(10000));
            // Clicking a button ends any shown tip instead of retiming it
            EventManager.RegisterClassHandler(
                typeof(ButtonBase), ButtonBase.ClickEvent, new RoutedEventHandler(QuietToolTips), true);
            // While the pointer rests where the click happened, no tip opens
            EventManager.RegisterClassHandler(
                typeof(FrameworkElement), FrameworkElement.ToolTipOpeningEvent,
                new ToolTipEventHandler((s, a) => { if (StillQuiet(s)) a.Handled = true; }));
            // Moving the pointer away from the click ends the quiet period
            EventManager.RegisterClassHandler(
                typeof(Window), Mouse.PreviewMouseMoveEvent,
                new MouseEventHandler((s, a) => StillQuiet(s)), true);
            EventManager.RegisterClassHandler(
                typeof(ToolTip), ToolTip.OpenedEvent,
                new RoutedEventHandler((s, a) => openToolTip = s as ToolTip));
            EventManager.RegisterClassHandler(
                typeof(ToolTip), ToolTip.ClosedEvent,
                new RoutedEventHandler((s, a) => { if (openToolTip == s) openToolTip = null; }));
            string overrideDirectory = Environment.GetEnvironmentVariable("WAITLIST_TEST_DATA");
            if (!string.IsNullOrWhiteSpace(overrideDirectory))
            {
                SessionData.DataDirectory = Path.GetFullPath(overrideDirectory);
            }
            // Per-venue label and table files live in the venue's data directory.
            ParticipantTerms.FilePath = Path.Combine(SessionData.DataDirectory, "ParticipantLabels.xml");
            AdditionalTableStore.FilePath = Path.Combine(SessionData.DataDirectory, "AdditionalTables.xml");
            string digest;
            using (SHA256 sha = SHA256.Create())
            {
                digest = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    Path.GetFullPath(SessionData.DataDirectory).ToUpperInvariant()))).Replace("-", "");
            }
            profileMutex = new Mutex(true, @"Local\WaitListVenue-" + digest, out ownsProfile);
            if (!ownsProfile)
            {
                MessageBox.Show("This venue is already open. Use its existing window, or select a different venue profile.",
                    "Venue already open");
                Shutdown();
                return;
            }
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (ownsProfile)
            {
                profileMutex.ReleaseMutex();
            }
            if (profileMutex != null)
            {
                profileMutex.Dispose();
            }
            base.OnExit(e);
        }
    }

    namespace Properties {
        
        
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.14.0.0")]
        internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
            public static Settings Default => defaultInstance;
            
            private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        }
    }
}
