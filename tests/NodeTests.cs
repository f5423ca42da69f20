/*
 * Drives one Form1 window per test through its named controls, as a user would, and plays the
 * node's single peer with a WCF service hosted in the test process. Clicks and edits run on the
 * test thread, which owns the window. The node's threads hand work back to that window, so every
 * wait goes through Pump, which keeps the message loop turning while it polls. Calls into the node
 * go out from a pool thread via Call, while Peer records what the node sends, so tests assert on
 * both the window and that record.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FailoverTester.Tests
{
    /// <summary>
    /// One node per test, run by the program's own Form1; the peer is played by the test.
    /// </summary>
    public class NodeTests : IDisposable
    {
        /// <summary>
        /// Fixed localhost port shared by every test, which is why parallel runs are turned off:
        /// two windows would bind the same address.
        /// </summary>
        private static readonly Uri NodeUri = new Uri("http://localhost:18001/node");
        /// <summary>
        /// Entered without a path, as the URI check asks; the peer reports itself with a trailing slash.
        /// </summary>
        private const string PeerEntry = "http://localhost:18002";
        /// <summary>
        /// Messages built from this carry the slashed form while the list row keeps PeerEntry, and
        /// the heartbeat test checks that the row is still updated.
        /// </summary>
        private static readonly Uri PeerUri = new Uri(PeerEntry);
        private readonly Form1 _form;
        /// <summary>
        /// One instance serves every call to the hosted peer, so tests set its lock answer and read
        /// its record directly.
        /// </summary>
        private readonly Peer _peer = new Peer();
        /// <summary>
        /// Stays null in tests that never call HostPeer; Dispose closes it only when set.
        /// </summary>
        private ServiceHost _peerHost;

        public NodeTests()
        {
            // Shown so the controls exist and are visible; Focus, which Click relies on, returns
            // false for a control that cannot take focus.
            _form = new Form1(NodeUri.ToString(), new[] { PeerEntry });
            _form.Show();
        }

        public void Dispose()
        {
            // The && keeps Find off a window a test has already closed; an enabled Stop button
            // marks a running node.
            if (!_form.IsDisposed && Find<Button>("btnStop").Enabled)
            {
                Click("btnStop");
            }
            // Lets the calls that the node's threads still queue on the window land before it goes.
            Pump(() => false, 1);
            _form.Dispose();
            if (_peerHost != null)
            {
                _peerHost.Close();
            }
        }

        [Fact]
        public void WindowOpensFromArguments()
        {
            Assert.Equal(NodeUri.ToString(), Find<TextBox>("textBoxCurrentSystemUri").Text);
            // Image index 0, status Disconnected and '-' in the last column describe a row no
            // heartbeat has touched yet.
            Assert.Equal(0, Row.ImageIndex);
            Assert.Equal(new[] { "", PeerEntry, "Disconnected", "-" }, Row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
            Assert.True(Find<Button>("btnStart").Enabled);

            // Start follows the current URI box: an empty box disables it, and putting the text
            // back enables it again.
            var current = Find<TextBox>("textBoxCurrentSystemUri");
            current.Text = "";
            Assert.False(Find<Button>("btnStart").Enabled);
            current.Text = NodeUri.ToString();
            Assert.True(Find<Button>("btnStart").Enabled);
        }

        [Fact]
        public void AddRefusesMalformedUriAndAddsValidOne()
        {
            var textBox = Find<TextBox>("textBoxNewSystemUri");
            // Focus sits in the box so that Click's move to Add triggers the box's validation.
            textBox.Focus();
            // A bare word and a URI with a space in place of the port colon are both refused,
            // leaving only the peer row.
            foreach (var malformed in new[] { "x", "http://localhost 18003" })
            {
                textBox.Text = malformed;
                Click("btnAdd");
                Assert.Single(Rows);
                // ErrorProvider is a component, not a control, so Controls.Find cannot reach it;
                // the private field is read by reflection and must keep this name.
                Assert.NotEmpty(((ErrorProvider)typeof(Form1).GetField("errorProvider1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form)).GetError(textBox));
            }

            textBox.Text = "http://localhost:18003/";
            Click("btnAdd");
            Assert.Equal("http://localhost:18003/", Rows[1].SubItems[1].Text);
        }

        [Fact]
        public void SelectedRowIsRemoved()
        {
            // Remove is disabled with no selection and again once the only row is gone.
            Assert.False(Find<Button>("btnRemove").Enabled);
            Row.Selected = true;
            Click("btnRemove");
            Assert.Empty(Rows);
            Assert.False(Find<Button>("btnRemove").Enabled);
        }

        [Fact]
        public void StartedNodeShowsHeartBeatOfPeerEnteredWithoutPath()
        {
            Click("btnStart");
            Assert.Contains("Creating host", Log);
            // The source is the slashed PeerUri, while the row holds the entry without a slash.
            Call(client => client.HeartBeat(Message(PeerUri, State.Activated)));
            WaitFor(() => Row.SubItems[2].Text == "Activated");
            // Image index 2 and a last column other than '-' show the row was updated by that
            // heartbeat.
            Assert.Equal(2, Row.ImageIndex);
            Assert.NotEqual("-", Row.SubItems[3].Text);
        }

        [Fact]
        public void ActivateDeactivatesPeerAndReleasesLock()
        {
            StartWithPeer();
            var release = new ManualResetEventSlim();
            // Wait returns true once release is set and false after 50 seconds, so the node's
            // first AcquireLock stays open until the test lets it go.
            _peer.LockAnswer = () => release.Wait(TimeSpan.FromSeconds(50));
            Click("btnActivate");
            WaitFor(() => _peer.Calls.Contains("AcquireLock"));
            // A second click while the first holds the lock; on Windows a mouse move resets the wait cursor.
            Cursor.Current = Cursors.Default;
            Click("btnActivate");
            // Pumped so the second attempt can report failure while the first is still blocked in
            // the peer.
            Assert.True(Pump(() => Log.Contains("Lock was not received"), 40), "timed out");
            release.Set();
            WaitFor(() => Find<Button>("btnActivate").Text == "Deactivate");
            Assert.Contains("Lock Aprooved by all nodes", Log);
            Assert.Contains("System was activated", Log);
            WaitFor(() => _peer.Calls.Contains("ReleaseLock"));
            // The exact list shows the second click sent nothing to the peer; the order is lock,
            // deactivate the peer, release.
            Assert.Equal(new[] { "AcquireLock", "Deactivate", "ReleaseLock" }, _peer.Calls);
            WaitFor(() => _peer.LastHeartBeat.State == State.Activated);
        }

        [Fact]
        public void RefusedLockLeavesNodeDeactivated()
        {
            StartWithPeer();
            _peer.LockAnswer = () => false;
            Click("btnActivate");
            WaitFor(() => Log.Contains("Lock was not received"));
            Assert.Equal("Activate", Find<Button>("btnActivate").Text);
            Assert.DoesNotContain("Deactivate", _peer.Calls);
        }

        [Fact]
        public void AcquireLockIsRefusedOnlyWhileNodeActivates()
        {
            StartWithPeer();
            Assert.True(Call(client => client.AcquireLock(Message(PeerUri, State.Deactivated))));
            // Null until the callback has run; written on the peer's service thread and polled
            // here.
            bool? answerWhileActivating = null;
            // Runs on the service thread inside the node's own AcquireLock request, so the node is
            // mid-activation when it calls back; returning false then ends that activation.
            _peer.LockAnswer = () =>
            {
                answerWhileActivating = Client().AcquireLock(Message(PeerUri, State.Deactivated));
                return false;
            };
            Click("btnActivate");
            WaitFor(() => answerWhileActivating.HasValue);
            Assert.False(answerWhileActivating.Value);
        }

        [Fact]
        public void DeactivateTurnsNodeBackToDeactivated()
        {
            StartWithPeer();
            Click("btnActivate");
            // Waiting for the default cursor as well as the label lets the first activation finish
            // before the second click, which then deactivates.
            WaitFor(() => Find<Button>("btnActivate").Text == "Deactivate" && Cursor.Current == Cursors.Default);
            Click("btnActivate");
            WaitFor(() => Find<Button>("btnActivate").Text == "Activate");
            Assert.Contains("Deactivating", Log);
            Assert.Contains("System was deactivated", Log);
            WaitFor(() => _peer.LastHeartBeat.State == State.Deactivated);
        }

        [Fact]
        public void ActivateCallActivatesNode()
        {
            StartWithPeer();
            // The node answers true to a peer's Activate and switches over, as its label and next
            // heartbeat show.
            Assert.True(Call(client => client.Activate(Message(PeerUri, State.Deactivated))));
            WaitFor(() => Find<Button>("btnActivate").Text == "Deactivate");
            WaitFor(() => _peer.LastHeartBeat.State == State.Activated);
        }

        [Fact]
        public void StoppedOrClosedNodeNoLongerAnswers()
        {
            StartWithPeer();
            Click("btnStop");
            // ThrowsAny accepts subclasses such as EndpointNotFoundException; Call rethrows the
            // call's own exception rather than an AggregateException.
            Assert.ThrowsAny<CommunicationException>(() => Call(client => client.HeartBeat(Message(PeerUri, State.Deactivated))));
            Assert.True(Find<Button>("btnStart").Enabled);

            Click("btnStart");
            // Closing a shown form also disposes it, so Dispose sees IsDisposed and skips Stop.
            _form.Close();
            Assert.ThrowsAny<CommunicationException>(() => Call(client => client.HeartBeat(Message(PeerUri, State.Deactivated))));
        }

        [Fact]
        public void PeerThatComesUpLaterReceivesHeartBeats()
        {
            Click("btnStart");
            // This spelling differs from the initial Disconnected, so the wait passes only once
            // the started node has rewritten the status while the peer is still down.
            WaitFor(() => Row.SubItems[2].Text == "DisConnected");
            HostPeer();
            WaitFor(() => _peer.LastHeartBeat != null);
        }

        [Fact]
        public void RestartWithEditedPeerListAnswersNewPeer()
        {
            var other = new Uri("http://localhost:18003/other");
            Click("btnStart");
            Click("btnStop");
            Find<TextBox>("textBoxNewSystemUri").Text = other.ToString();
            Click("btnAdd");
            Click("btnStart");
            // Throws a FaultException when a handler of the stopped node still runs.
            Call(client => client.HeartBeat(Message(other, State.Deactivated)));
        }

        private void StartWithPeer()
        {
            // The peer is up before Start, so the wait sees the node's heartbeats reach it.
            HostPeer();
            Click("btnStart");
            WaitFor(() => _peer.LastHeartBeat != null);
        }

        private void HostPeer()
        {
            // ServiceHost takes the instance itself, which WCF allows only with
            // InstanceContextMode.Single as set on Peer.
            _peerHost = new ServiceHost(_peer, PeerUri);
            // An empty relative address puts the endpoint at PeerUri itself.
            _peerHost.AddServiceEndpoint(typeof(IFailoverService), new BasicHttpBinding(), string.Empty);
            _peerHost.Open();
        }

        private T Find<T>(string name) where T : Control
        {
            // Searches all nested controls; Single throws when a name is missing or appears twice.
            return (T)_form.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// As a mouse click: the button takes the focus first, which a box that fails validation refuses.
        /// </summary>
        private void Click(string name)
        {
            var button = Find<Button>(name);
            if (button.Focus())
            {
                button.PerformClick();
            }
            // DoEvents runs the messages the click queued before the test inspects the window.
            Application.DoEvents();
        }

        private ListView.ListViewItemCollection Rows
        {
            get { return Find<ListView>("listView1").Items; }
        }

        private ListViewItem Row
        {
            get { return Rows[0]; }
        }

        private string[] Log
        {
            // Drops everything up to and including the first ' - ': for 'a - Creating host'
            // IndexOf gives 1, so Substring(4) leaves 'Creating host'. Without the separator
            // IndexOf is -1 and only the first two characters go.
            get { return Find<ListBox>("listBox1").Items.Cast<string>().Select(entry => entry.Substring(entry.IndexOf(" - ") + 3)).ToArray(); }
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Ten seconds per wait; a condition still false fails the test with 'timed out'.
            Assert.True(Pump(condition, 10), "timed out");
        }

        private static bool Pump(Func<bool> condition, int seconds)
        {
            // Polls every 20 ms while DoEvents runs queued window work; the final check lets a
            // condition that turned true at the deadline pass, and an always-false one, as in
            // Dispose, just pumps for the whole time.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return condition();
        }

        /// <summary>
        /// Calls the node from another thread while this one, the window's, goes on pumping: the
        /// node's handlers wait on the window.
        /// </summary>
        private static T Call<T>(Func<IFailoverService, T> operation)
        {
            var call = Task.Run(() => operation(Client()));
            // Up to 70 seconds of pumping, so a node handler waiting on the window can finish.
            Pump(() => call.IsCompleted, 70);
            return call.GetAwaiter().GetResult();
        }

        private static void Call(Action<IFailoverService> operation)
        {
            Call(client =>
            {
                operation(client);
                return true;
            });
        }

        private static IFailoverService Client()
        {
            // A fresh channel per call over the same binding the hosted peer uses.
            return new ChannelFactory<IFailoverService>(new BasicHttpBinding(), new EndpointAddress(NodeUri)).CreateChannel();
        }

        private static FailoverMessageArgs Message(Uri source, State state)
        {
            // The timestamp is a LogicalVectorClock built over the node and peer URIs.
            return new FailoverMessageArgs { SourceUri = source, State = state, TimeStamp = new LogicalVectorClock(new[] { NodeUri, PeerUri }) };
        }
    }

    /// <summary>
    /// Singleton with concurrent calls: the node can send heartbeats while AcquireLock is blocked
    /// in LockAnswer, hence the thread-safe fields below.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Peer : IFailoverService
    {
        /// <summary>
        /// Records lock and activation calls in arrival order; heartbeats go only to LastHeartBeat.
        /// </summary>
        public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();
        /// <summary>
        /// Grants by default; tests replace it before clicking Activate, and it runs on the service
        /// thread.
        /// </summary>
        public Func<bool> LockAnswer = () => true;
        /// <summary>
        /// Volatile so the test thread polling it sees the service thread's write.
        /// </summary>
        public volatile FailoverMessageArgs LastHeartBeat;

        public void HeartBeat(FailoverMessageArgs args)
        {
            LastHeartBeat = args;
        }

        public bool AcquireLock(FailoverMessageArgs args)
        {
            Calls.Enqueue("AcquireLock");
            return LockAnswer();
        }

        public bool Deactivate(FailoverMessageArgs args)
        {
            Calls.Enqueue("Deactivate");
            return true;
        }

        public bool Activate(FailoverMessageArgs args)
        {
            Calls.Enqueue("Activate");
            return true;
        }

        public void ReleaseLock(FailoverMessageArgs args)
        {
            Calls.Enqueue("ReleaseLock");
        }
    }
}
