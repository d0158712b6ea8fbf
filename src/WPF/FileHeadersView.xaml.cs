/*
 * Shows the header details of two hash objects, a master and a user one, side by side in a
 * fixed-size window. Set stores both objects and their paths, then fills each side's text blocks
 * on the window's dispatcher thread. The two link handlers open the stored paths, so Set should
 * run before a link is clicked, since both paths are null until then. Failures are reported as
 * warnings rather than thrown. Dragging the panel with the left button moves the window.
 */
using ErrorManager;
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using TokeiLibrary.WPF.Styles;
using Utilities;
using Utilities.Services;
using TKHashTool.Core.FileFormats;

namespace TKHashTool.WPF
{
    public partial class FileHeadersView : TkWindow
    {
        private HashObject _hoMaster;
        private HashObject _hoUser;
        private string     _pathMaster;
        private string     _pathUser;

        public FileHeadersView()
            : base("File headers", "internalapp.png", SizeToContent.WidthAndHeight, ResizeMode.NoResize)
        {
            InitializeComponent();
        }

        /// <summary>
        /// The empty body replaces the base key handling, so key presses do nothing here.
        /// </summary>
        protected override void GRFEditorWindowKeyDown(object sender, KeyEventArgs e)
        {
        }

        private void _linkSelectMaster_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                OpeningService.FileOrFolder(_pathMaster, false);
            }
            catch (Exception err)
            {
                ErrorHandler.HandleException(err, ErrorLevel.Warning);
            }
        }

        public void Set(HashObject hoMaster, HashObject hoUser, string pathMaster, string pathUser)
        {
            _hoMaster = hoMaster;
            _hoUser = hoUser;
            _pathMaster = pathMaster;
            _pathUser = pathUser;

            // Each side is filled only when its object is non-null, so a null leaves that side's
            // text blocks unchanged.
            if (_hoMaster != null)
                Dispatcher.Invoke(() =>
                    {
                        _tbReadExploringMethodMaster.Text = hoMaster.ExploreMethod.ToString();
                        _tbReadHashMethodMaster.Text = hoMaster.HashMethod.ToString();
                        // The invariant culture keeps the count's format independent of the
                        // current locale.
                        _tbReadNumberOfFilesMaster.Text = hoMaster.NumberOfFilesHashed.ToString(CultureInfo.InvariantCulture);
                        _tbReadPartialMaster.Text = hoMaster.IsPartial.ToString();
                        _tbReadHeadDirectoryMaster.Text = hoMaster.HeadDirectory;
                    });
            if (_hoUser != null)
                Dispatcher.Invoke(() =>
                    {
                        _tbReadExploringMethodUser.Text = hoUser.ExploreMethod.ToString();
                        _tbReadHashMethodUser.Text = hoUser.HashMethod.ToString();
                        _tbReadNumberOfFilesUser.Text = hoUser.NumberOfFilesHashed.ToString(CultureInfo.InvariantCulture);
                        _tbReadPartialUser.Text = hoUser.IsPartial.ToString();
                        _tbReadHeadDirectoryUser.Text = hoUser.HeadDirectory;
                    });
        }

        private void _linkSelectUser_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                OpeningService.FileOrFolder(_pathUser, false);
            }
            catch (Exception err)
            {
                ErrorHandler.HandleException(err, ErrorLevel.Warning);
            }
        }

        private void StackPanel_MouseMove(object sender, MouseEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                base.DragMove();
        }

        private void _tbReadHeadDirectoryMaster_MouseMove(object sender, MouseEventArgs e)
        {
            // Marking the event handled stops it from bubbling further, so parent mouse-move
            // handlers do not receive it.
            e.Handled = true;
        }

        private void _tbReadHeadDirectoryUser_MouseMove(object sender, MouseEventArgs e)
        {
            e.Handled = true;
        }
    }
}
