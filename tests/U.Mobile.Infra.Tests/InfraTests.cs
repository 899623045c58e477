/*
 * Unit tests of the infrastructure library. They cover the synchronization context that hands
 * calls to a UI thread, by-name access to members marked Invokable, and change tracking in
 * ModelBase. They also cover the change-notifying task and install models, the handler list, the
 * reader-writer lock, exception unwrapping, the system helpers, iPhone folder paths and the vCard
 * output of contact multi-values. Parallel runs are switched off for the assembly because tests
 * change process-wide state, such as LibSysUtils.ProgramIsExiting and the dispatcher of
 * LibSynchronizationContext.Current. UiDispatcher and Contact play the part of what a UI would
 * provide.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace U.Mobile.Infra.Tests
{
    using Thread = System.Threading.Thread;

    /// <summary>
    /// The dispatcher a UI hands in: runs each call on its own UI thread and returns the result,
    /// passing exceptions back to the caller.
    /// </summary>
    public class UiDispatcher : ILibDispatcher
    {
        /// <summary>
        /// Calls from any thread are queued here, and the single Ui thread runs them in order.
        /// </summary>
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        public readonly Thread Ui;

        public UiDispatcher()
        {
            LibSynchronizationContext context = LibSynchronizationContext.Current;
            // A background thread, so its endless loop does not keep the test process alive.
            Ui = new Thread(() =>
            {
                // Setting the dispatcher from the new thread is what the loop below waits for. The
                // constructor returns only once the context reports this thread as its UI thread.
                LibSynchronizationContext.Current.Dispatcher = this;
                foreach (Action a in queue.GetConsumingEnumerable())
                {
                    a();
                }
            }) { IsBackground = true };
            Ui.Start();
            while (context.UiThread != Ui)
            {
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Blocks the caller until the Ui thread has run the delegate. Called on Ui itself it would
        /// wait forever, since the only consumer is the blocked thread. The first test expects the
        /// context to run such a call directly.
        /// </summary>
        public object Invoke(Delegate method, params object[] args)
        {
            object result = null;
            Exception error = null;
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                queue.Add(() =>
                {
                    // DynamicInvoke wraps an exception thrown by the method in a
                    // TargetInvocationException, and that wrapper is what is rethrown on the
                    // caller's thread.
                    try { result = method.DynamicInvoke(args); } catch (Exception e) { error = e; }
                    done.Set();
                });
                done.WaitOne();
            }
            if (error != null)
            {
                throw error;
            }
            return result;
        }

        public object InvokeEx(Delegate method, params object[] args) { return Invoke(method, args); }
        /// <summary>
        /// True on every thread except Ui, which tells callers that a call must be dispatched.
        /// </summary>
        public bool DispatchRequired { get { return Thread.CurrentThread != Ui; } }
        public bool InvokeRequired { get { return DispatchRequired; } }
        public bool IsHandleCreated { get { return true; } }
    }

    /// <summary>
    /// A change-tracked model as a UI declares one.
    /// </summary>
    public class Contact : ModelBase
    {
        /// <summary>
        /// Name and Called carry Invokable while Note and Missed do not; the second test shows
        /// by-name access reaching only the marked ones.
        /// </summary>
        [Invokable]
        public string Name { get { return GetValue<string>("Name"); } set { SetValue("Name", value); } }
        public string Note { get { return GetValue<string>("Note"); } set { SetValue("Note", value); } }
        [Invokable]
        public event EventHandler Called;
        public event EventHandler Missed;

        /// <summary>
        /// Three overloads for a by-name call to choose among by argument type; only the list
        /// overload raises Called.
        /// </summary>
        public string Call(string number) { return "number " + number; }
        public string Call(int speedDial) { return "speed dial " + speedDial; }
        public int Call(IList<int> numbers) { if (Called != null) Called(this, EventArgs.Empty); return numbers.Count; }
    }

    public class InfraTests
    {
        [Fact]
        public void InvokeRunsOnTheUiThreadWithItsResultAndNothingOnceExiting()
        {
            UiDispatcher ui = new UiDispatcher();
            LibSynchronizationContext context = LibSynchronizationContext.Current;
            Func<int, string> where = n => Thread.CurrentThread.ManagedThreadId + ":" + n;
            string onUi = ui.Ui.ManagedThreadId + ":";
            // where reports the thread it ran on, so a result starting with the Ui thread's id
            // proves the call was handed over. The third call is made from Ui itself.
            Assert.Equal(onUi + 1, context.Invoke(where, 1));
            Assert.Equal(onUi + 2, context.Invoke("Application", where, 2));
            Assert.Equal(onUi + 3, ui.Invoke(new Func<object>(() => context.Invoke(where, 3))));
            // The action's exception comes back as a LibException with the original message.
            Assert.Equal("bad", Assert.Throws<LibException>(() => context.Invoke(new Action(() => { throw new InvalidOperationException("bad"); }))).Message);
            int runs = 0;
            // While this flag is set, Invoke returns null without running the delegate, from
            // either thread. The flag is static, so finally clears it for the other tests.
            LibSysUtils.ProgramIsExiting = true;
            try
            {
                Assert.Null(context.Invoke(new Func<int>(() => ++runs)));
                Assert.Null(ui.Invoke(new Func<object>(() => context.Invoke(new Func<int>(() => ++runs)))));
            }
            finally
            {
                LibSysUtils.ProgramIsExiting = false;
            }
            Assert.Equal(0, runs);
        }

        [Fact]
        public void InvokableCallsByNameAndTypesAndTouchesOnlyInvokableMembers()
        {
            Contact c = new Contact();
            // A string argument selects Call(string), an int selects Call(int), and a List<int>
            // selects Call(IList<int>).
            Assert.Equal("number 110", c.Invoke<string>("Call", "110"));
            Assert.Equal("speed dial 2", c.Invoke("Call", 2));
            int called = 0;
            EventHandler h = (s, e) => called++;
            // Only the first list call reaches h, through Called. Missed is never raised, and
            // after RemoveHandler the second list call reaches no handler, so called ends at 1.
            c.AddHandler("Called", h);
            c.AddHandler("Missed", h);
            Assert.Equal(2, c.Invoke<int>("Call", new List<int> { 1, 2 }));
            c.RemoveHandler("Called", h);
            c.Invoke("Call", new List<int>());
            Assert.Equal(1, called);
            c.SetProperty("Name", "Ann");
            // Note is not Invokable, so SetProperty leaves it unset and GetProperty gives null.
            c.SetProperty("Note", "ignored");
            Assert.Equal("Ann", c.GetProperty<string>("Name"));
            Assert.Null(c.GetProperty<string>("Note"));
            // No overload takes a double; the test expects a NullReferenceException in that case.
            Assert.Throws<NullReferenceException>(() => c.Invoke("Call", 1.5));
        }

        [Fact]
        public void ModelTracksChangesAcceptsAndRejectsThemWithItsEvents()
        {
            Contact c = new Contact();
            List<string> seen = new List<string>();
            // A value set between BeginInit and EndInit is the starting value, not a change: State
            // stays UnChanged and GetChanges is empty.
            c.BeginInit();
            c.Name = "Ann";
            c.EndInit();
            // Cancelling stops the change: "no" leaves only its PropertyChanging entry, and the
            // next change still shows Ann as the old value.
            c.PropertyChanging += (s, e) => { seen.Add(e.PropertyName + " " + e.OldValue + ">" + e.NewValue); e.Cancel = (string)e.NewValue == "no"; };
            c.PropertyChanged += (s, e) => seen.Add("changed " + e.PropertyName);
            c.StateChanged += (s, e) => seen.Add("state " + e.State + (e.Model == c));
            c.RejectChanged += (s, e) => seen.Add("rejected " + (e.Model == c));
            Assert.Equal(ChangeState.UnChanged, c.State);
            Assert.Empty(c.GetChanges());
            c.Name = "no";
            c.Name = "Bob";
            Assert.Equal(new[] { "Name" }, c.GetChanges());
            c.AcceptChanges();
            c.Note = "x";
            c.Name = "Cy";
            c.RejectChanges();
            Assert.Equal("Bob", c.Name);
            Assert.Null(c.Note);
            Assert.Equal(ChangeState.UnChanged, c.State);
            // Traced: Bob sends changing, then state Modify with the model itself, then changed;
            // AcceptChanges sends only state UnChanged. After Note becomes x the state is already
            // Modify, so Cy sends no second state event. RejectChanges restores Bob and null
            // without property events, then sends state UnChanged and rejected.
            Assert.Equal(new[] { "Name Ann>no", "Name Ann>Bob", "state ModifyTrue", "changed Name", "state UnChangedTrue",
                "Note >x", "state ModifyTrue", "changed Note", "Name Bob>Cy", "changed Name", "state UnChangedTrue", "rejected True" }, seen);
        }

        [Fact]
        public void TaskAndInstallInfoPassOnTheirChangesByName()
        {
            AppInstalTaskInfo task = new AppInstalTaskInfo();
            List<string> changed = new List<string>();
            task.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            // Setting FailureText raises PropertyChanged once, named after the property.
            task.FailureText = "unplugged";
            Assert.Equal(new[] { "FailureText" }, changed);
            InstalInfo state = new InstalInfo { ChangeObj = U.MobileTool.InstallationState.等待安装 };
            state.FailureText = "failed";
            state.SetupValue = 100;
            // Setting State carries the value into ChangeObj, replacing the value given at
            // creation.
            state.State = U.MobileTool.InstallationState.安装成功;
            Assert.Equal(U.MobileTool.InstallationState.安装成功, state.ChangeObj);
        }

        [Fact]
        public void HandlerListCallsEveryHandlerPastAFailingOne()
        {
            EventHandlerListEx<EventHandler> list = new EventHandlerListEx<EventHandler>();
            List<string> calls = new List<string>();
            EventHandler one = (s, e) => { calls.Add("one " + s); throw new InvalidOperationException(); };
            EventHandler two = (s, e) => calls.Add("two " + s);
            // Calling an empty list does nothing and throws nothing.
            list.Do("nobody", EventArgs.Empty);
            list.Add(one);
            list.Add(two);
            // one throws, yet two is still called with the same sender.
            list.Do("a", EventArgs.Empty);
            list.Remove(one);
            list.Do("b", EventArgs.Empty);
            Assert.Equal(new[] { "one a", "two a", "two b" }, calls);
        }

        /// <summary>
        /// Runs the action on a new thread and returns what it threw, or null. Lock ownership is
        /// per thread, so this is how a second holder is tried.
        /// </summary>
        private static Exception OnThread(Action action)
        {
            Exception error = null;
            Thread t = new Thread(() => { try { action(); } catch (Exception e) { error = e; } });
            t.Start();
            t.Join();
            return error;
        }

        [Fact]
        public void ReaderWriterLockSharesReadsUpgradesTimesOutAndRaisesLowWriters()
        {
            LibReaderWriterLock rw = new LibReaderWriterLock();
            rw.AcquireReaderLock();
            // Readers share the lock: another thread takes a read lock while this one still holds
            // one.
            Assert.Null(OnThread(() => { rw.AcquireReaderLock(100); rw.ReleaseReaderLock(); }));
            // The held read lock becomes the writer lock; the cookie lets DowngradeFromWriterLock
            // give the read lock back.
            LockCookie cookie = rw.UpgradeToWriterLock();
            Assert.True(rw.IsWriterLockHeld);
            // With the writer lock held, a reader on another thread times out after 100 ms with an
            // ApplicationException.
            Assert.IsType<ApplicationException>(OnThread(() => rw.AcquireReaderLock(100)));
            rw.DowngradeFromWriterLock(ref cookie);
            Assert.True(rw.IsReaderLockHeld && !rw.IsWriterLockHeld);
            rw.ReleaseReaderLock();
            string priorities = null;
            Assert.Null(OnThread(() =>
            {
                // A below-normal thread is raised to AboveNormal while it holds the writer lock,
                // and put back when it releases it.
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                rw.AcquireWriterLock();
                priorities = Thread.CurrentThread.Priority.ToString();
                rw.ReleaseWriterLock();
                priorities += " " + Thread.CurrentThread.Priority;
            }));
            Assert.Equal("AboveNormal BelowNormal", priorities);
        }

        [Fact]
        public void OriginalInnerExceptionKeepsItsMessageAndTrace()
        {
            Exception inner;
            try { throw new InvalidOperationException("disk full"); } catch (Exception e) { inner = e; }
            Exception outer = new Exception("save failed", new Exception("write failed", inner));
            // The innermost exception comes back as a new LibException with that exception's
            // message and stack trace, and with the whole outer chain as its InnerException.
            Exception original = LibException.GetOriginalInnerException(outer);
            Assert.IsType<LibException>(original);
            Assert.Equal("disk full", original.Message);
            Assert.Equal(inner.StackTrace, original.StackTrace);
            Assert.Same(outer, original.InnerException);
            LibException lib = new LibException("own");
            // A LibException already in the chain is returned as it is.
            Assert.Same(lib, LibException.GetOriginalInnerException(new Exception("x", lib)));
        }

        /// <summary>
        /// Its finalizer records that the collector has run it.
        /// </summary>
        private class Finalized
        {
            public static bool Done;
            ~Finalized() { Done = true; }
        }

        [Fact]
        public void SysUtilsCollectsMemorySleepsAndSeesNoVisualStudio()
        {
            // Created on another thread, so that no reference in this method keeps it alive.
            OnThread(() => new Finalized());
            // CollectMemory must also run pending finalizers for Done to become true.
            LibSysUtils.CollectMemory();
            Assert.True(Finalized.Done);
            Assert.False(LibSysUtils.IsVsHostEnv || LibSysUtils.IsVsIdeEnv);
            DateTime start = DateTime.Now;
            // Asked for 120 ms, checked against 100 ms to leave room for clock resolution.
            LibSysUtils.SwitchCpuExec(120);
            Assert.True((DateTime.Now - start).TotalMilliseconds >= 100);
        }

        [Fact]
        public void DevicePathsFollowFirmwareAndIpad()
        {
            // The lower first argument puts the camera folder under /var/root. The higher one
            // gives /DCIM with both flags false and /var/mobile/Media/DCIM with both true.
            iPhonePath old = new iPhonePath(112, false, false), phone = new iPhonePath(613, false, false), pad = new iPhonePath(613, true, true);
            Assert.Equal("/var/root/Media/DCIM", old.CameraFolder);
            Assert.Equal("/DCIM", phone.CameraFolder);
            Assert.Equal("/var/mobile/Media/DCIM", pad.CameraFolder);
            Assert.Equal("/general_storage/", phone.DocumentsFolder);
            Assert.Equal("/Books", phone.BooksFolder);
            Assert.Equal("/iTunes_Control/Ringtones/Sync", pad.iTunesControlRingtonesSyncFolder);
        }

        [Fact]
        public void MultiValuesShowAndWriteEachProperty()
        {
            // Builds a MultiValue from a flat key/value list: {"service","AIM","username","ann"}
            // becomes the two entries service=AIM and username=ann.
            Func<MultiValueProperty, string, string, string[], MultiValue> mv = (p, label, value, entries) => new MultiValue
            {
                Property = p, Label = label, Value = value,
                Entries = Enumerable.Range(0, entries.Length / 2).Select(i => new MultiValueEntry { Key = entries[2 * i], Value = entries[2 * i + 1] }).ToList()
            };
            string[] address = { "Street", "1 Main St", "City", "Town", "State", "ST", "ZIP", "100", "Country", "China", "CountryCode", "cn" };
            MultiValue[] values =
            {
                mv(MultiValueProperty.Address, "_$!<Home>!$_", null, address),
                mv(MultiValueProperty.Address, "cottage", null, address),
                mv(MultiValueProperty.Phone, "_$!<Mobile>!$_", "138", new string[0]),
                mv(MultiValueProperty.Phone, "car", "139", new string[0]),
                mv(MultiValueProperty.Email, "_$!<Work>!$_", "a@b.example", new string[0]),
                mv(MultiValueProperty.Url, "blog", "http://b.example", new string[0]),
                mv(MultiValueProperty.IM, "_$!<Home>!$_", null, new[] { "service", "AIM", "username", "ann" }),
                mv(MultiValueProperty.IM, "_$!<Home>!$_", null, new[] { "service", "Other", "username", "ann" }),
                mv(MultiValueProperty.Anniversary, "_$!<Anniversary>!$_", (10 * 86400 + 43200).ToString(), new string[0]),
                mv(MultiValueProperty.RelatedNames, "_$!<Mother>!$_", "Eve", new string[0]),
            };
            StringBuilder sb = new StringBuilder();
            int index = 0;
            foreach (MultiValue v in values)
            {
                v.ToVCard(sb, ref index);
            }
            // Each line that needs an X-AB companion gets an itemN. group and advances index.
            // These are both addresses (for X-ABADR), the custom-label phone, the URL, the
            // anniversary and the related name: six in all. Standard labels become TYPE values
            // without a label line, while the custom address label keeps TYPE=HOME and adds
            // X-ABLabel. The IM with service Other writes nothing. The anniversary's ten and a
            // half days of seconds give 2001-01-11, so they count from the start of 2001.
            Assert.Equal(string.Join(Environment.NewLine, new[] {
                "item0.ADR;TYPE=HOME:;;1 Main St;Town;ST;100;China", "item0.X-ABADR:cn",
                "item1.ADR;TYPE=HOME:;;1 Main St;Town;ST;100;China", "item1.X-ABLabel:cottage", "item1.X-ABADR:cn",
                "TEL;TYPE=CELL:138", "item2.TEL:139", "item2.X-ABLabel:car", "EMAIL;TYPE=INTERNET;TYPE=WORK:a@b.example",
                "item3.URL:http://b.example", "item3.X-ABLabel:blog", "X-AIM;TYPE=HOME:ann",
                "item4.X-ABDATE:2001-01-11", "item4.X-ABLabel:_$!<Anniversary>!$_",
                "item5.X-ABRELATEDNAMES:Eve", "item5.X-ABLabel:_$!<Mother>!$_", "" }), sb.ToString());
            Assert.Equal(6, index);
            // GetValue formats for display: an address as street, then ZIP, city and state, then
            // country, on three lines; an IM as user and service; a date in the short date format.
            Assert.Equal("1 Main St" + Environment.NewLine + "100 Town ST" + Environment.NewLine + "China", values[0].GetValue());
            Assert.Equal("ann (AIM)", values[6].GetValue());
            Assert.Equal(new DateTime(2001, 1, 11).ToShortDateString(), values[8].GetValue());
            Assert.Equal("138", values[2].GetValue());
        }
    }
}
