/*
 * Wraps the standard open and save file dialogs, each returning the chosen full path or null, and
 * keeps at most one Reports window open at a time. The first call to OpenReportsWindow builds the
 * window and its view model from the injected services plus this service itself. The window is
 * stored in a field until its Closed event clears it. Later calls only restore and activate the
 * existing window. Any failure while showing it is logged rather than thrown, so callers get no
 * error signal.
 */
using Draberia.Interfaces;
using Draberia.ViewModels;
using Microsoft.Win32;
using System;
using System.Windows;


namespace Draberia.Services
{
    internal class DialogService : IDialogService
    {
        readonly Serilog.ILogger      _log;
        readonly IEventAggregator     _eventAggregator;
        readonly IScanReportsService  _scanReportsService;
        readonly ISettingsService     _settingsService;
        readonly IEmailService        _emailService;
        /// <summary>
        /// The single live Reports window; null means none is open, so the next OpenReportsWindow
        /// call creates a new one.
        /// </summary>
        Window _reportsWindow = null;

        internal DialogService(Serilog.ILogger log, IEventAggregator eventAggregator, IScanReportsService scanReportsService, ISettingsService settingsService, IEmailService emailService)
        {
            _log                = log.ForContext<DialogService>();
            _eventAggregator    = eventAggregator;
            _scanReportsService = scanReportsService;
            _settingsService    = settingsService;
            _emailService       = emailService;
        }

        /// <summary>
        /// Shows the open file dialog.
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="title"></param>
        /// <param name="directory"></param>
        /// <returns></returns>
        public string BrowseFile(string filter, string title, string directory)
        {
            OpenFileDialog fileDialog = new OpenFileDialog()
            {
                DereferenceLinks = false, // The security guidelines recommend that untrusted applications not use this value. Always set this property to to false.
                Multiselect      = false,
                CheckFileExists  = true,
                CheckPathExists  = true,
                Filter           = filter,
                Title            = title,
                InitialDirectory = directory
            };

            // ShowDialog returns a nullable bool, so both false (cancelled) and null map to a null
            // result.
            return fileDialog.ShowDialog() != true ? null : fileDialog.FileName;
        }


        /// <summary>
        /// Displays the SaveAs dialog to a user.
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="title"></param>
        /// <param name="directory"></param>
        /// <param name="fileName"></param>
        /// <returns>Full path of the selected file.</returns>
        public string SaveFile(string filter, string title, string directory, string fileName)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog()
            {
                Filter           = filter,
                InitialDirectory = directory,
                Title            = title,
                FileName         = fileName
            };

            // Cancelling the dialog returns null rather than the preset fileName.
            return saveFileDialog.ShowDialog() != true ? null : saveFileDialog.FileName;
        }


        /// <summary>
        /// Displays the Reports UI to the current user..
        /// </summary>
        public void OpenReportsWindow()
        {
            try
            {
                if (_reportsWindow == null)
                {
                    _reportsWindow = new Views.ReportsWindow() { WindowStartupLocation = WindowStartupLocation.CenterOwner };

                    // The owner is set before Show so that CenterOwner can centre the new window
                    // over the main window.
                    _reportsWindow.Owner = Application.Current.MainWindow;

                    // Passing this lets the view model open file dialogs and further windows
                    // through the same service instance.
                    ReportsWindowViewModel vm = new ReportsWindowViewModel(_log, _eventAggregator, _scanReportsService, _settingsService, _emailService, this);

                    _reportsWindow.DataContext = vm;

                    _reportsWindow.Show();

                    _reportsWindow.Activate();

                    // Clearing the owner after showing detaches the window, so it no longer stays
                    // above the main window or minimizes along with it.
                    _reportsWindow.Owner = null;

                    // The handler reads the view model back from DataContext to release it, then
                    // nulls the field so a later call builds a fresh window instead of touching a
                    // closed one.
                    _reportsWindow.Closed += (s, e) =>
                    {
                        // Make sure we cleanup on close.
                        ((ReportsWindowViewModel)_reportsWindow.DataContext)?.Cleanup();
                        _reportsWindow = null;
                    };
                }
                else
                {
                    // A minimized window is restored to Normal first so that the following
                    // Activate brings it back into view.
                    if (_reportsWindow?.WindowState == WindowState.Minimized)
                    {
                        _reportsWindow.WindowState = WindowState.Normal;
                    }

                    _reportsWindow.Activate();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Could not display Reports window.");
            }
        }
    }
}
