/*
 * Tests smart-card redirection: a reader session mounts a local reader on a DeviceServer, the
 * server sends an APDU and gets the card's answer, and deleting the card file reports the card as
 * removed. Two state machines are also checked without any I/O. The card file's path is passed
 * through the environment variable JALSARIX_CARD_FILE. The class itself serves as reader,
 * access-error and session listener, and only the mount callback does anything. The xUnit
 * collection keeps these tests from running in parallel with each other, which matters because the
 * environment variable is process-wide.
 */
using System;
using System.IO;
using System.Threading;
using Com.Jalsarix.SmartCard;
using Com.Jalsarix.SmartCard.Impl;
using Jalsarix.Stubs;
using Xunit;

namespace Jalsarix.Tests
{
    /// <summary>
    /// Smart-card redirection: the reader of the winscard stand-in mounted on the device stand-in.
    /// </summary>
    [Collection("smart card")]
    public class SmartCardTests : IDisposable, ISmartCardReaderListener, ICardAccessErrorsListener, ISmartCardSessionEventsListener
    {
        /// <summary>
        /// Reader name expected in the list of available readers and passed to each session.
        /// </summary>
        private const string Reader = "Jalsarix Virtual Reader 0";
        private readonly DeviceServer device = new DeviceServer(new DeviceSettings());
        /// <summary>
        /// A new temp file for each test; deleting it is how a test removes the card.
        /// </summary>
        private readonly string cardFile = Path.GetTempFileName();
        /// <summary>
        /// Set by CardReaderMounted; Mount waits on it.
        /// </summary>
        private readonly ManualResetEvent mounted = new ManualResetEvent(false);

        public SmartCardTests()
        {
            Environment.SetEnvironmentVariable("JALSARIX_CARD_FILE", cardFile);
            // The reader monitor's BackgroundWorker reports its end through the creating thread's
            // context; this thread runs no message loop, so it must not get the WinForms one.
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
            device.Start();
        }

        public void Dispose()
        {
            device.Stop();
            File.Delete(cardFile);
            // Undoes the process-wide settings so other tests see their usual values.
            Environment.SetEnvironmentVariable("JALSARIX_CARD_FILE", null);
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = true;
        }

        /// <summary>
        /// Listener callbacks the tests don't check are left empty.
        /// </summary>
        public void CardInserted(string cardReaderName, IntPtr hContext) { }
        public void CardRemoved(string cardReaderName) { }
        public void CardReaderRemoved(string cardReaderName) { }
        public void NoProtocolSupported(string cardReaderName) { }
        public void ErrorOnAccessingCard(string cardReaderName) { }
        public void CardReaderMounted(string cardReaderName) { mounted.Set(); }
        public void Disconnected(bool disconnectedLocally, Exception e) { }

        /// <summary>
        /// Creates a reader session to the local server, starts it with this object as listener,
        /// and returns once CardReaderMounted fires and the server has logged the mount with slot 0
        /// and rfb session 5.
        /// </summary>
        private ISmartCardReaderSession Mount()
        {
            ISmartCardReaderSession session = SmartCardCoreFactory.GetDefault().CreateCardReaderSessionWithEricKey(
                Reader, "127.0.0.1", device.Port, false, 5, 0, device.Settings.Key, new System.Windows.Forms.Control(), "test");
            session.Start(this, this, null, this);
            Assert.True(mounted.WaitOne(10000));
            Assert.Contains("slot 0 rfb session 5", device.WaitFor("CRP mount reader", 1000));
            return session;
        }

        [Fact]
        public void ListsTheReaderOfTheStandIn()
        {
            Assert.Contains(Reader, SmartCardCoreFactory.GetDefault().GetAvailableSmartCardReaders());
        }

        [Fact]
        public void DeviceApduReachesTheCardAndItsAnswerComesBack()
        {
            ISmartCardReaderSession session = Mount();
            // Card insertion is logged with the protocol and the start of the ATR.
            Assert.Contains("T=1 ATR 3b 88 80 01", device.WaitFor("CRP card inserted", 10000));
            // The answer to the server's APDU is expected to end with the command's own bytes in
            // hex, followed by 90 00.
            Assert.EndsWith(DeviceServer.Hex(CrpSession.Command, 0, CrpSession.Command.Length) + " 90 00",
                device.WaitFor("CRP response APDU 1", 10000));
            Assert.NotNull(device.WaitFor("CRP pong", 5000));
            session.Close();
            // The quit that the close causes carries the code 0x72020003 in the server's log.
            Assert.Contains("0x72020003", device.WaitFor("CRP quit", 5000));
        }

        [Fact]
        public void RemovingTheCardIsReportedToTheDevice()
        {
            ISmartCardReaderSession session = Mount();
            // Waits for the first APDU so the card is known to be in use before it is removed.
            Assert.NotNull(device.WaitFor("CRP response APDU 1", 10000));
            // Deleting the card file takes the card away.
            File.Delete(cardFile);
            Assert.NotNull(device.WaitFor("CRP card removed", 10000));
            session.Close();
        }

        [Fact]
        public void CardStateMachinesRefuseRepeatedAndOutOfOrderEvents()
        {
            CardEventsStateMachine card = new CardEventsStateMachine();
            // A new machine starts with the card absent, so ABSENT is refused as no change.
            Assert.False(card.SetCardStatus(SmartCardReaderStatus.ABSENT));
            Assert.True(card.SetCardStatus(SmartCardReaderStatus.PRESENT));
            // A repeated status is refused.
            Assert.False(card.SetCardStatus(SmartCardReaderStatus.PRESENT));
            Assert.True(card.SetCardStatus(SmartCardReaderStatus.ABSENT));
            Assert.Equal(SmartCardReaderStatus.ABSENT, card.GetCardState());

            CardAndReaderEventsStateMachine both = new CardAndReaderEventsStateMachine();
            // A card can't become present while its reader is absent.
            Assert.False(both.SetCardStatus(SmartCardReaderStatus.PRESENT));
            Assert.True(both.SetCardReaderStatus(SmartCardReaderStatus.PRESENT));
            Assert.True(both.SetCardStatus(SmartCardReaderStatus.PRESENT));
            Assert.True(both.SetCardReaderStatus(SmartCardReaderStatus.ABSENT));
            // After the reader has gone absent, the reader becoming present again is expected to
            // be refused.
            Assert.False(both.SetCardReaderStatus(SmartCardReaderStatus.PRESENT));
        }
    }
}
