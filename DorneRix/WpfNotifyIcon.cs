/*
 * Wraps a Windows Forms tray icon as a component usable from WPF. The designer method builds the
 * icon and a context menu inside a private container, the public properties pass straight through
 * to the icon, and a double-click on the icon is forwarded to the DoubleClick delegate. The icon
 * is visible from construction because the designer code sets Visible to true, so Show and Hide
 * only toggle that flag afterwards.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

namespace DorneRix
{
    public class WpfNotifyIcon : System.ComponentModel.Component
    {
        private IContainer components;
        private NotifyIcon notifyIcon1;
        private ContextMenuStrip contextMenuStrip1;

        /// <summary>
        /// This is a public delegate field rather than an event, so callers can assign, replace or
        /// invoke it directly; it stays null until set.
        /// </summary>
        public MouseEventHandler DoubleClick;

        public WpfNotifyIcon()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Adding this component to the given container first means disposing that container also
        /// disposes this component.
        /// </summary>
        public WpfNotifyIcon(IContainer container)
        {
            container.Add(this);
            InitializeComponent();
        }

        private void notifyIcon1_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (DoubleClick != null)
                DoubleClick(sender, e);
        }

        public void Show()
        {
            notifyIcon1.Visible = true;
        }

        public void Hide()
        {
            notifyIcon1.Visible = false;
        }

        /// <summary>
        /// A menu assigned here replaces contextMenuStrip1 on the icon, but contextMenuStrip1
        /// itself is still disposed in Dispose.
        /// </summary>
        public ContextMenuStrip ContextMenuStrip
        {
            set
            {
                notifyIcon1.ContextMenuStrip = value;
            }
            
            get
            {
                return notifyIcon1.ContextMenuStrip;
            }
        }

        public System.Drawing.Icon Icon
        {
            set
            {
                notifyIcon1.Icon = value;
            }

            get
            {
                return notifyIcon1.Icon;
            }
        }

        public String Text
        {
            set
            {
                notifyIcon1.Text = value;
            }

            get
            {
                return notifyIcon1.Text;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The icon and menu are disposed only when disposing is true, never on the finalizer thread.
            if (disposing)
            {
                notifyIcon1.Dispose();
                contextMenuStrip1.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Text = "notifyIcon1";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseDoubleClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(61, 10);

        }

        #endregion
    }
}
