namespace DesktopPlanroom
{
    partial class Form1
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private NotifyIcon? notifyIcon;
        private ContextMenuStrip? trayContextMenu;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1200, 800);
            Text = "Desktop Planroom";

            // Set window icon and create system tray icon
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
            if (File.Exists(iconPath))
            {
                Icon = new Icon(iconPath);
                notifyIcon = new NotifyIcon(components)
                {
                    Icon = new Icon(iconPath),
                    Text = "Desktop Planroom",
                    Visible = true
                };
            }

            // Create context menu for system tray
            trayContextMenu = new ContextMenuStrip(components);
            var showHideMenuItem = new ToolStripMenuItem("Show/Hide");
            showHideMenuItem.Click += TrayContextMenu_ShowHide_Click;
            var minimizeToTrayMenuItem = new ToolStripMenuItem("Minimize to Tray")
            {
                CheckOnClick = true,
                Checked = true
            };
            minimizeToTrayMenuItem.Click += TrayContextMenu_MinimizeToTray_Click;
            var viewRemindersMenuItem = new ToolStripMenuItem("View Reminders");
            viewRemindersMenuItem.Click += TrayContextMenu_ViewReminders_Click;
            var exitMenuItem = new ToolStripMenuItem("Exit");
            exitMenuItem.Click += TrayContextMenu_Exit_Click;

            trayContextMenu.Items.AddRange(new ToolStripItem[] {
                showHideMenuItem,
                minimizeToTrayMenuItem,
                new ToolStripSeparator(),
                viewRemindersMenuItem,
                new ToolStripSeparator(),
                exitMenuItem
            });

            if (notifyIcon != null)
            {
                notifyIcon.ContextMenuStrip = trayContextMenu;
            }
        }

        #endregion
    }
}
