/*
 * A Windows Forms window that configures and watches one failover node. The user enters this
 * node's URI and a list of peer URIs. Start builds a FailoverServiceActivity from them and
 * subscribes to its events, and Stop disposes it. Each event handler uses Invoke to run its work
 * on the UI thread, where it recolours peer rows, flips the activate button's caption or adds a
 * log line. RefreshState recomputes which controls are enabled after every change, so the peer
 * list and URIs can be edited only while no activity exists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace FailoverTester
{
    public class Form1 : Form
    {
        /// <summary>
        /// The button caption doubles as the mode flag: btnActivate_Click compares its Text with
        /// this value to choose between activating and deactivating.
        /// </summary>
        private const string _activate = "Activate";
        private const string Disconnected = "DisConnected";
        private readonly object _syncRoot;
        /// <summary>
        /// Null means stopped; RefreshState derives every enabled flag from whether this is set.
        /// </summary>
        private FailoverServiceActivity _failoverServiceActivity;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox textBoxCurrentSystemUri;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TextBox textBoxNewSystemUri;
        private System.Windows.Forms.Button btnAdd;
        private System.Windows.Forms.ListView listView1;
        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.Button btnStop;
        private System.Windows.Forms.ErrorProvider errorProvider1;
        private ImageList smallImageList;
        private ImageList largeImageList;
        private ColumnHeader columnHeader4;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader5;
        private ColumnHeader columnHeader1;
        private System.Windows.Forms.Button btnActivate;
        private ListBox listBox1;
        private System.Windows.Forms.Button btnRemove;
        private IContainer components = null;

        public Form1()
        {
            _syncRoot = new object();
            InitializeComponent();
            RefreshState();
        }

        /// <summary>
        /// Chaining to this() builds the controls first, so the URI box and list exist before they
        /// are filled; each peer goes through AddNewItem like a manual Add.
        /// </summary>
        public Form1(string current, IEnumerable<string> otherNodes)
            : this()
        {
            textBoxCurrentSystemUri.Text = current;
            foreach (string endpoint in otherNodes)
            {
                AddNewItem(endpoint);
            }
        }

        private void ButtonStartClick(object sender, EventArgs e)
        {
            // Throws UriFormatException unless the text is an absolute URI.
            var selfUri = new Uri(textBoxCurrentSystemUri.Text);
            // GetOtherUris returns a copy, so the activity gets the peer list as it stands at
            // Start.
            _failoverServiceActivity = new FailoverServiceActivity(selfUri, GetOtherUris());
            // Handlers are attached before Start, so any event Start itself raises is handled.
            _failoverServiceActivity.SystemUpdated += SystemUpdated;
            _failoverServiceActivity.Activated += OnActivated;
            _failoverServiceActivity.DeActivated += OnDeactivated;
            _failoverServiceActivity.LogEntryAdded += LogEntryAdded;
            _failoverServiceActivity.Start();
            RefreshState();
        }

        private void LogEntryAdded(object sender, FailoverServiceActivityLogEventArgs failoverServiceActivityLogEventArgs)
        {
            // Invoke blocks the raising thread until the log line has been written on the UI
            // thread.
            Invoke(new MethodInvoker(()=>WriteLog(failoverServiceActivityLogEventArgs.TimeStamp.TimeOfDay, failoverServiceActivityLogEventArgs.Log)));
        }

        private void WriteLog(TimeSpan timeOfDay, string args)
        {
            var value = string.Format("{0} - {1}", timeOfDay, args);
            // Inserting at index 0 keeps the newest entry on top, formatted like "14:03:07.1234567
            // - System was activated".
            listBox1.Items.Insert(0, value);
        }

        private void OnActivated(object sender, EventArgs eventArgs)
        {
            Invoke(new MethodInvoker(CurrentSystemActivated));
        }



        private void OnDeactivated(object sender, EventArgs e)
        {
            Invoke(new MethodInvoker(CurrentSystemDeActivated));
        }

        private void SystemUpdated(object sender, FailoverServiceEventArgs systemEventArgs)
        {
            Invoke(new MethodInvoker(() => Update(systemEventArgs)));
        }

        /// <summary>
        /// Image indexes follow the image lists: 0 red for disconnected, 1 yellow for connected but
        /// not activated, 2 green for activated.
        /// </summary>
        private void Update(FailoverServiceEventArgs systemEventArgs)
        {
            // The loop does not stop at the first match, so duplicate rows for one peer all
            // update.
            foreach (var item in listView1.Items.Cast<ListViewItem>())
            {
                // Rows are matched as URIs, so a row entered without the trailing slash that
                // SourceUri.ToString() adds still updates.
                if (new Uri(item.SubItems[1].Text) == systemEventArgs.SourceUri)
                {
                    if (systemEventArgs.IsConnected)
                    {
                        item.ImageIndex = (systemEventArgs.State == State.Activated) ? 2 : 1;
                        item.SubItems[2].Text = systemEventArgs.State.ToString();
                    }
                    else
                    {
                        item.ImageIndex = 0;
                        item.SubItems[2].Text = Disconnected;
                    }
                    // DateTime.MinValue marks an update with no received heartbeat, which leaves
                    // the cell blank.
                    item.SubItems[3].Text = (systemEventArgs.RecievedTime == DateTime.MinValue) ? string.Empty : systemEventArgs.RecievedTime.ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        public IEnumerable<Uri> GetOtherUris()
        {
            // ToList materialises the URIs, so later list edits do not change what was returned; a
            // row whose text is not an absolute URI throws here.
            return listView1.Items.Cast<ListViewItem>().Select(listViewItem => new Uri(listViewItem.SubItems[1].Text)).ToList().AsReadOnly();
        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            // Nulling the field returns the form to the stopped state, and RefreshState then
            // re-enables editing.
            _failoverServiceActivity.Dispose();
            _failoverServiceActivity = null;
            RefreshState();
        }

        private void ValidateHost(CancelEventArgs e, System.Windows.Forms.TextBox textBox)
        {
            if (textBox.Text.Length == 0)
            {
                errorProvider1.Clear();
            }
            else if (!Regex.IsMatch(textBox.Text, @"^http(s)?://([\w-]+\.)*[\w-]+(:\d+)?(/[\w- ./?%&=]*)?$"))
            {
                e.Cancel = true;
                errorProvider1.SetError(textBox, "You must enter valid Ip or hostname");
            }
            else
            {
                errorProvider1.Clear();
            }
        }

        private void textBoxNewSystemUri_Validating(object sender, CancelEventArgs e)
        {
            ValidateHost(e, textBoxNewSystemUri);
        }

        private void textBoxCurrentSystemUri_Validating(object sender, CancelEventArgs e)
        {
            ValidateHost(e, textBoxCurrentSystemUri);
        }

        private void RefreshState()
        {
            btnActivate.Enabled = _failoverServiceActivity != null;
            btnAdd.Enabled = textBoxNewSystemUri.TextLength > 0;
            // Start needs at least one peer, a current URI and no running activity.
            btnStart.Enabled = listView1.Items.Count > 0 && textBoxCurrentSystemUri.TextLength > 0 && _failoverServiceActivity == null;
            btnStop.Enabled = _failoverServiceActivity != null;
            // Remove requires exactly one selected row, which is what btnRemove_Click relies on.
            btnRemove.Enabled = _failoverServiceActivity == null && listView1.SelectedItems.Count == 1;
            textBoxNewSystemUri.Enabled = _failoverServiceActivity == null;
            textBoxCurrentSystemUri.Enabled = _failoverServiceActivity == null;
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            AddNewItem(textBoxNewSystemUri.Text);
        }

        /// <summary>
        /// Subitem order matters: index 0 holds the icon column, 1 the URI, 2 the status and 3 the
        /// last heartbeat, which Update and GetOtherUris read by index. No validation or duplicate
        /// check happens here.
        /// </summary>
        private void AddNewItem(string text)
        {
            var item = new ListViewItem();
            item.ImageIndex = 0;
            item.SubItems.Add(text);
            item.SubItems.Add("Disconnected");
            item.SubItems.Add("-");
            listView1.Items.Add(item);
            
            RefreshState();
        }

        private void textBoxUri_TextChanged(object sender, EventArgs e)
        {
            RefreshState();
        }

        private void btnActivate_Click(object sender, EventArgs e)
        {
            // In the activate branch the wait cursor acts as a busy flag. While it shows, further
            // clicks do nothing, and the lock serialises the check.
            lock(_syncRoot)
            if (Cursor.Current != Cursors.WaitCursor)
            {
                if (btnActivate.Text == _activate)
                {
                    Cursor.Current = Cursors.WaitCursor;
                    // The blocking call runs on a pool thread to keep the window responsive. The
                    // caption changes only when the Activated or DeActivated event arrives, not
                    // here.
                    ThreadPool.QueueUserWorkItem(param =>
                    {
                        _failoverServiceActivity.ActivateCurrentSystem();
                        Invoke(new MethodInvoker(() => Cursor.Current =Cursors.Default));
                    });
                }
                else
                {
                    ThreadPool.QueueUserWorkItem(param =>
                    {
                        _failoverServiceActivity.DeActivateCurrentSystem();
                        Invoke(new MethodInvoker(() => Cursor.Current = Cursors.Default));
                    });
                }
            }
        }

        /// <summary>
        /// Reached through OnActivated's Invoke, so it always runs on the UI thread.
        /// </summary>
        private void CurrentSystemActivated()
        {
            btnActivate.Text = "Deactivate";
            WriteLog(DateTime.Now.TimeOfDay, "System was activated");
        }

        private void CurrentSystemDeActivated()
        {
            btnActivate.Text = _activate;
            WriteLog(DateTime.Now.TimeOfDay, "System was deactivated");
        }

        private void listView1_SelectedIndexChanged(object sender, EventArgs e)
        {
            RefreshState();
        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            listView1.Items.Remove(listView1.SelectedItems[0]);
            RefreshState();
        }

        protected override void Dispose(bool disposing)
        {
            // Closing the window while started stops the node as Stop does.
            if (disposing && _failoverServiceActivity != null)
            {
                _failoverServiceActivity.Dispose();
            }
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out the controls and wires their events. The three images in each list
        /// are what ImageIndex 0 to 2 select in Update and AddNewItem.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            var resources = new ComponentResourceManager(typeof(Form1));
            label1 = new System.Windows.Forms.Label();
            label2 = new System.Windows.Forms.Label();
            panel1 = new System.Windows.Forms.Panel();
            btnActivate = new System.Windows.Forms.Button();
            label4 = new System.Windows.Forms.Label();
            textBoxCurrentSystemUri = new System.Windows.Forms.TextBox();
            label5 = new System.Windows.Forms.Label();
            label7 = new System.Windows.Forms.Label();
            textBoxNewSystemUri = new System.Windows.Forms.TextBox();
            btnAdd = new System.Windows.Forms.Button();
            listView1 = new System.Windows.Forms.ListView();
            columnHeader1 = new ColumnHeader();
            columnHeader2 = new ColumnHeader();
            columnHeader4 = new ColumnHeader();
            columnHeader5 = new ColumnHeader();
            largeImageList = new ImageList(components);
            smallImageList = new ImageList(components);
            btnStart = new System.Windows.Forms.Button();
            btnStop = new System.Windows.Forms.Button();
            errorProvider1 = new System.Windows.Forms.ErrorProvider(components);
            listBox1 = new ListBox();
            btnRemove = new System.Windows.Forms.Button();
            panel1.SuspendLayout();
            ((ISupportInitialize)errorProvider1).BeginInit();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(0, 0);
            label1.Name = "label1";
            label1.Size = new Size(35, 13);
            label1.TabIndex = 0;
            label1.Text = "label1";
            // 
            // label2
            // 
            label2.BackColor = SystemColors.ActiveCaptionText;
            label2.Dock = DockStyle.Top;
            label2.Font = new Font("Microsoft Sans Serif", 15.75F, FontStyle.Bold, GraphicsUnit.Point, 177);
            label2.ForeColor = SystemColors.ButtonHighlight;
            label2.Location = new Point(0, 0);
            label2.Name = "label2";
            label2.Size = new Size(720, 28);
            label2.TabIndex = 1;
            label2.Text = "Current Node Details :";
            // 
            // panel1
            // 
            panel1.Controls.Add(btnActivate);
            panel1.Controls.Add(label4);
            panel1.Controls.Add(textBoxCurrentSystemUri);
            panel1.Dock = DockStyle.Top;
            panel1.Location = new Point(0, 28);
            panel1.Name = "panel1";
            panel1.Size = new Size(720, 30);
            panel1.TabIndex = 6;
            // 
            // btnActivate
            // 
            btnActivate.BackColor = Color.Transparent;
            btnActivate.ForeColor = Color.Green;
            btnActivate.Location = new Point(640, 4);
            btnActivate.Name = "btnActivate";
            btnActivate.Size = new Size(75, 23);
            btnActivate.TabIndex = 10;
            btnActivate.Text = _activate;
            btnActivate.UseVisualStyleBackColor = false;
            btnActivate.Click += btnActivate_Click;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(12, 6);
            label4.Name = "label4";
            label4.Size = new Size(66, 13);
            label4.TabIndex = 9;
            label4.Text = "Current URI:";
            // 
            // textBoxCurrentSystemUri
            // 
            textBoxCurrentSystemUri.HideSelection = false;
            textBoxCurrentSystemUri.Location = new Point(117, 3);
            textBoxCurrentSystemUri.Name = "textBoxCurrentSystemUri";
            textBoxCurrentSystemUri.Size = new Size(492, 20);
            textBoxCurrentSystemUri.TabIndex = 8;
            textBoxCurrentSystemUri.TextChanged += textBoxUri_TextChanged;
            textBoxCurrentSystemUri.Validating += textBoxCurrentSystemUri_Validating;
            // 
            // label5
            // 
            label5.BackColor = SystemColors.ActiveCaptionText;
            label5.Dock = DockStyle.Top;
            label5.Font = new Font("Microsoft Sans Serif", 15.75F, FontStyle.Bold, GraphicsUnit.Point, 177);
            label5.ForeColor = SystemColors.ButtonHighlight;
            label5.Location = new Point(0, 58);
            label5.Name = "label5";
            label5.Size = new Size(720, 28);
            label5.TabIndex = 7;
            label5.Text = "Other nodes in Network";
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Location = new Point(12, 96);
            label7.Name = "label7";
            label7.Size = new Size(99, 13);
            label7.TabIndex = 11;
            label7.Text = "New Endpoint URI:";
            // 
            // textBoxNewSystemUri
            // 
            textBoxNewSystemUri.Location = new Point(117, 93);
            textBoxNewSystemUri.Name = "textBoxNewSystemUri";
            textBoxNewSystemUri.Size = new Size(436, 20);
            textBoxNewSystemUri.TabIndex = 10;
            textBoxNewSystemUri.TextChanged += textBoxUri_TextChanged;
            textBoxNewSystemUri.Validating += textBoxNewSystemUri_Validating;
            // 
            // btnAdd
            // 
            btnAdd.Location = new Point(559, 89);
            btnAdd.Name = "btnAdd";
            btnAdd.Size = new Size(75, 23);
            btnAdd.TabIndex = 14;
            btnAdd.Text = "Add";
            btnAdd.UseVisualStyleBackColor = true;
            btnAdd.Click += btnAdd_Click;
            // 
            // listView1
            // 
            listView1.Columns.AddRange(new[] { columnHeader1, columnHeader2, columnHeader4, columnHeader5 });
            listView1.FullRowSelect = true;
            listView1.LargeImageList = largeImageList;
            listView1.Location = new Point(3, 124);
            listView1.Name = "listView1";
            listView1.Size = new Size(712, 185);
            listView1.SmallImageList = smallImageList;
            listView1.TabIndex = 15;
            listView1.UseCompatibleStateImageBehavior = false;
            listView1.View = View.Details;
            listView1.SelectedIndexChanged += listView1_SelectedIndexChanged;
            // 
            // columnHeader1
            // 
            columnHeader1.Text = "";
            columnHeader1.Width = 35;
            // 
            // columnHeader2
            // 
            columnHeader2.Text = "URI";
            columnHeader2.Width = 250;
            // 
            // columnHeader4
            // 
            columnHeader4.Text = "Status";
            columnHeader4.Width = 120;
            // 
            // columnHeader5
            // 
            columnHeader5.Text = "Last Heart Beat";
            columnHeader5.Width = 200;
            // 
            // largeImageList
            // 
            largeImageList.ImageStream = (ImageListStreamer)resources.GetObject("largeImageList.ImageStream");
            largeImageList.TransparentColor = Color.Transparent;
            largeImageList.Images.SetKeyName(0, "red32.png");
            largeImageList.Images.SetKeyName(1, "yellow32.png");
            largeImageList.Images.SetKeyName(2, "green32.png");
            // 
            // smallImageList
            // 
            smallImageList.ImageStream = (ImageListStreamer)resources.GetObject("smallImageList.ImageStream");
            smallImageList.TransparentColor = Color.Transparent;
            smallImageList.Images.SetKeyName(0, "red16.png");
            smallImageList.Images.SetKeyName(1, "yellow16.png");
            smallImageList.Images.SetKeyName(2, "green16.png");
            // 
            // btnStart
            // 
            btnStart.Location = new Point(559, 315);
            btnStart.Name = "btnStart";
            btnStart.Size = new Size(75, 23);
            btnStart.TabIndex = 16;
            btnStart.Text = "Start";
            btnStart.UseVisualStyleBackColor = true;
            btnStart.Click += ButtonStartClick;
            // 
            // btnStop
            // 
            btnStop.Location = new Point(640, 315);
            btnStop.Name = "btnStop";
            btnStop.Size = new Size(75, 23);
            btnStop.TabIndex = 17;
            btnStop.Text = "Stop";
            btnStop.UseVisualStyleBackColor = true;
            btnStop.Click += btnStop_Click;
            // 
            // errorProvider1
            // 
            errorProvider1.ContainerControl = this;
            // 
            // listBox1
            // 
            listBox1.FormattingEnabled = true;
            listBox1.Location = new Point(3, 344);
            listBox1.Name = "listBox1";
            listBox1.Size = new Size(712, 251);
            listBox1.TabIndex = 19;
            // 
            // btnRemove
            // 
            btnRemove.Location = new Point(640, 89);
            btnRemove.Name = "btnRemove";
            btnRemove.Size = new Size(75, 23);
            btnRemove.TabIndex = 20;
            btnRemove.Text = "Remove";
            btnRemove.UseVisualStyleBackColor = true;
            btnRemove.Click += btnRemove_Click;
            // 
            // Form1
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(720, 599);
            Controls.Add(btnRemove);
            Controls.Add(listBox1);
            Controls.Add(btnStop);
            Controls.Add(btnStart);
            Controls.Add(listView1);
            Controls.Add(btnAdd);
            Controls.Add(label7);
            Controls.Add(textBoxNewSystemUri);
            Controls.Add(label5);
            Controls.Add(panel1);
            Controls.Add(label2);
            Controls.Add(label1);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "Form1";
            Text = "Failover Node";
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ((ISupportInitialize)errorProvider1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }

    /// <summary>
    /// Property bag for a peer's URI, the time of its last heartbeat and its state.
    /// </summary>
    public class SystemState
    {
        public Uri Uri { get; set; }
        public DateTimeOffset LastTimeRecievedHeartBeat { get; set; }
        public State State { get; set; }
    }

    /// <summary>
    /// Payload of LogEntryAdded; the form shows only TimeStamp.TimeOfDay and Log.
    /// </summary>
    public class FailoverServiceActivityLogEventArgs : EventArgs
    {
        public DateTimeOffset TimeStamp { get; set; }
        public string Log { get; set; }
    }
}
