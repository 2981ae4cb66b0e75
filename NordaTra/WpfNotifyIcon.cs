/*
 * Wraps a Windows Forms tray icon as a component that WPF code can use. Its icon, tooltip text,
 * context menu and visibility pass straight through to the inner NotifyIcon. A double-click on the
 * icon is forwarded to the public DoubleClick delegate. InitializeComponent creates the icon and a
 * menu strip inside a private container, and Dispose releases them.
 */
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

namespace NordaTra
{
    public class WpfNotifyIcon : Component
    {
        /// <summary>
        /// This is a public delegate field, not an event, so callers combine handlers with += and
        /// the double-click handler invokes it.
        /// </summary>
        public MouseEventHandler DoubleClick;

        [SuppressMessage("Microsoft.Design", "CA1101:PrefixLocalCallsWithThis", Justification = "Parent class")]
        [SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance", Justification = "Parent class")]
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        [SuppressMessage("Microsoft.Design", "CA1101:PrefixLocalCallsWithThis", Justification = "Parent class")]
        [SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance", Justification = "Parent class")]
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        /// <summary>
        /// Stays null until InitializeComponent creates it, which is why Dispose checks it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public WpfNotifyIcon()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Adding this component to the given container lets the container dispose it with its
        /// other components.
        /// </summary>
        public WpfNotifyIcon(IContainer container)
        {
            ///Required for Windows.Forms Class Composition Designer support
            container.Add(this);

            InitializeComponent();
        }

        private void notifyIcon1_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // The null check skips the call when no handler is attached. The sender passed on is
            // the inner NotifyIcon, not this wrapper.
            if (DoubleClick != null)
            {
                this.DoubleClick(sender, e);
            }
        }

        public void Show()
        {
            // The icon is already visible after construction, so Show has an effect only after
            // Hide.
            notifyIcon1.Visible = true;
        }

        public void Hide()
        {
            notifyIcon1.Visible = false;
        }

        public System.Windows.Forms.ContextMenuStrip ContextMenuStrip
        {
            get
            {
                return notifyIcon1.ContextMenuStrip;
            }

            set
            {
                notifyIcon1.ContextMenuStrip = value;
            }
        }

        public System.Drawing.Icon Icon
        {
            get
            {
                return notifyIcon1.Icon;
            }

            set
            {
                notifyIcon1.Icon = value;
            }
        }

        public string Text
        {
            get
            {
                return notifyIcon1.Text;
            }

            set
            {
                // The text starts as "notifyIcon1" until a caller sets it.
                notifyIcon1.Text = value;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            // These two are disposed only when disposing is true: on the finalizer thread they may
            // already be finalized. They are also owned by components, so they can be disposed twice.
            if (disposing)
            {
                notifyIcon1.Dispose();
                contextMenuStrip1.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The container is created first, so that both the icon and the menu strip are owned by it
        /// when they are constructed.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);

            this.notifyIcon1.Text = "notifyIcon1";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseDoubleClick);
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(61, 10);
        }
    }
}
