using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Fenrania.Core.Storage;
using Microsoft.UI.Xaml.Markup;

namespace Fenrania.App
{
    /// <summary>Application entry: installs crash logging and opens the main window.</summary>
    public partial class App : Microsoft.UI.Xaml.Application, IXamlMetadataProvider
    {
        private Microsoft.UI.Xaml.Window _window;

#if XAML_STANDIN // on Windows the XAML compiler writes these members itself
        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2406")]
        private bool _contentLoaded;

        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2406")]
        private Fenrania_App_XamlTypeInfo.XamlMetaDataProvider __appProvider;
#endif

        public App()
        {
            InitializeComponent();

            // Last-resort handlers: turn a dispatcher/async exception into a logged crash instead
            // of a silent process vanish.
            this.UnhandledException += (_, e) =>
            {
                Services.CrashLog.Write("UI-thread UnhandledException", e.Exception);
                e.Handled = true; // keep the app alive; log covers it
            };
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                Services.CrashLog.Write($"AppDomain.UnhandledException (fatal={e.IsTerminating})", e.ExceptionObject as Exception);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                Services.CrashLog.Write("UnobservedTaskException", e.Exception);
                e.SetObserved();
            };
        }

        /// <summary>
        /// Invoked when the application is launched.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            // Move data from the legacy location before anything reads or locks it. Skipped when
            // FENRANIA_DATA overrides the path, since that already decides the data location.
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("FENRANIA_DATA")))
            {
                Services.DataMigration.MigrateLegacyDataDir();
                Services.StartupRegistration.MigrateLegacy();
            }

            try
            {
                _window = new MainWindow();
                _window.Activate();
            }
            catch (DataDirInUseException ex)
            {
                // Two instances can't safely share one data directory (see DataDirLock).
                // Exit cleanly with a clear message.
                Services.CrashLog.Write("Startup blocked: data directory already in use", ex);
                Services.NativeMessageBox.ShowFatal(ex.Message, "Fenrania");
                Environment.Exit(1);
            }
        }

#if XAML_STANDIN
        #region XAML infra

        // Generated code to load the XAML application.
        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2406")]
        [DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;
            Uri resourceLocator = new("ms-appx:///App.xaml");
            Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator);
        }

        // Generated code to support Xaml Hot Reload.
        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2406")]
        [DebuggerNonUserCode]
        private Fenrania_App_XamlTypeInfo.XamlMetaDataProvider _AppProvider
        { 
            get { return __appProvider ?? (__appProvider = new Fenrania_App_XamlTypeInfo.XamlMetaDataProvider()); } 
        }

        // Generated code to support type lookup for hot reload.
        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2406")]
        [DebuggerNonUserCode]
        public IXamlType GetXamlType(Type type)
        {
            return _AppProvider.GetXamlType(type);
        }
        
        // Generated code to support type lookup for hot reload.
        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2406")]
        [DebuggerNonUserCode]
        public IXamlType GetXamlType(string fullName)
        {
            return _AppProvider.GetXamlType(fullName);
        }

        // Generated code to support xml namespace lookup for hot reload.
        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2406")]
        [DebuggerNonUserCode]
        public XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return _AppProvider.GetXmlnsDefinitions();
        }
        #endregion
#endif
    }
}
