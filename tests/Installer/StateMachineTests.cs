using System;
using System.Collections.Generic;
using System.Threading;
using MediaInstaller.StateMachine;
using qf4net;
using SU3.IPCWork;
using Xunit;

namespace QuavilorUpdate3.Tests.Installer
{
    /// <summary>The installer's two state machines, driven by the signals the main page dispatches.</summary>
    public class StateMachineTests
    {
        private static void Send(PrepareStateMachine sm, object signal)
        {
            Assert.True(sm.Dispatch(signal).Wait(5000));
        }

        [Fact]
        public void HandshakeResendsOnTimeoutAndFinishes()
        {
            var sm = new PrepareStateMachine();
            int clientInfoSent = 0, languageSent = 0, timerResets = 0;
            var results = new List<bool>();
            sm.InitializeClientInfoAction += _ => clientInfoSent++;
            sm.RequestLanguageAction += _ => languageSent++;
            sm.ResetTimer += () => timerResets++;
            sm.PrepareResultAction += (_, ok) => results.Add(ok);

            sm.Start();
            Assert.Equal(1, clientInfoSent);
            Send(sm, new TimerExpiredSignal());
            Assert.Equal(2, clientInfoSent);
            Send(sm, PrepareSignals.ReceiveInitClientInfoResponse);
            Assert.Equal((1, 1), (languageSent, timerResets));
            Send(sm, new TimerExpiredSignal());
            Assert.Equal(2, languageSent);
            Send(sm, new QEvent((int)PrepareSignals.ReceiveLanguageRevision));
            Assert.Equal(new[] { true }, results);
            Assert.True(sm.Dispatch(new TimerExpiredSignal()).IsFaulted, "a stopped handshake takes no more events");
        }

        [Fact]
        public void HandshakeGivesUpAfterTheLastRetry()
        {
            var sm = new PrepareStateMachine();
            int clientInfoSent = 0;
            var results = new List<bool>();
            sm.InitializeClientInfoAction += _ => clientInfoSent++;
            sm.PrepareResultAction += (_, ok) => results.Add(ok);

            sm.Start();
            for (int i = 0; i < 20; i++) Send(sm, new TimerExpiredSignal());
            Assert.Equal((21, 0), (clientInfoSent, results.Count));
            Send(sm, new TimerExpiredSignal());
            Assert.Equal(new[] { false }, results);
        }

        [Fact]
        public void ClientScreensFollowTheEngineStatus()
        {
            var sm = new ClientStateMachine();
            var seen = new List<string>();
            sm.CheckEngineEvent += () => seen.Add("check");
            sm.StandByEvent += () => seen.Add("standby");
            sm.EulaEvent += () => seen.Add("eula");
            sm.TutorialEvent += () => seen.Add("tutorial");
            sm.SerialNumberEvent += () => seen.Add("serial");
            sm.RebootEvent += () => seen.Add("reboot");
            sm.ResumeEvent += () => seen.Add("resume");
            sm.NotSupportEvent += () => seen.Add("notsupport");
            sm.NetworkErrorEvent += () => seen.Add("error");
            sm.LoadingEvent += () => seen.Add("loading");
            sm.ProgressingEvent += () => seen.Add("progress");
            sm.StartSimpleRequestEvent += () => seen.Add("request");
            sm.FinishedSimpleRequestEvent += () => seen.Add("answered");
            Action<CSignal> send = signal => Assert.True(sm.Dispatch(new QEvent((int)signal)).Wait(5000));

            sm.Start();
            foreach (var screen in new[] { (CSignal.NeedEula, "eula"), (CSignal.NeedShowTutorial, "tutorial"), (CSignal.NeedSerialNumber, "serial"),
                (CSignal.NeedResume, "resume"), (CSignal.NotSupport, "notsupport"), (CSignal.NeedToShowError, "error"), (CSignal.NeedReboot, "reboot") })
            {
                seen.Clear();
                send(screen.Item1);
                send(CSignal.ReadStatus);
                // A screen is a substate of StandBy, so StandBy is entered on the way.
                Assert.Equal(new[] { "standby", screen.Item2, "check" }, seen);
            }

            seen.Clear();
            send(CSignal.Loading);
            send(CSignal.ReadStatus);
            send(CSignal.ReadStatusCompleted);
            send(CSignal.StartSimpleRequest);
            send(CSignal.NeedEula); // ignored while a request is answered
            send(CSignal.EndSimpleRequest);
            send(CSignal.StartProgress);
            send(CSignal.NeedReboot);
            Assert.Equal(new[] { "loading", "check", "standby", "request", "answered", "standby", "progress", "standby", "reboot" }, seen);
        }

        /// <summary>The client's watch on the engine's heartbeat, stopped while it waits for a beat.</summary>
        [Fact]
        public void AStoppedHeartBeatWatchRaisesNothing()
        {
            bool raised = false;
            Action missed = () => raised = true;
            SU3HeartBeat heartBeat = SU3HeartBeat.Instance;
            heartBeat.NoHeartBeat += missed;
            heartBeat.StartRecvHeartBeat(null);
            Thread.Sleep(1000);
            heartBeat.StopHeartBeat();
            Thread.Sleep(5500);
            heartBeat.NoHeartBeat -= missed;
            Assert.False(raised);
        }
    }
}
