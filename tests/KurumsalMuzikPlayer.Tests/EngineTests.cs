/*
 * Integration test of UiSupervisor over the engine's named pipe, using LineChannel to exchange
 * JSON objects. The supervisor is built with the path /bin/true. The test's own pipe client,
 * announcing role ui, plays the window. Extra short-lived clients announcing roles show and quit
 * must raise the matching events, and other messages from the window surface as commands.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using Calsalor.Core;
using KurumsalMuzikPlayer.Engine;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KurumsalMuzikPlayer.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Connect waits up to 5 s for the pipe, then Start begins reading and raises Received once
        /// per incoming object.
        /// </summary>
        static LineChannel Connect(Action<JObject> received)
        {
            var pipe = new NamedPipeClientStream(".", Ipc.EnginePipe, PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect(5000);
            var ch = new LineChannel(pipe);
            ch.Received += received;
            ch.Start("test");
            return ch;
        }

        [Fact]
        public void UiSupervisor_pings_the_window_and_passes_show_quit_and_commands()
        {
            var ui = new UiSupervisor("/bin/true");
            int shows = 0, quits = 0;
            JObject command = null;
            ui.ShowRequested += () => Interlocked.Increment(ref shows);
            ui.QuitRequested += () => Interlocked.Increment(ref quits);
            ui.CommandReceived += m => command = m;
            ui.Start();

            JObject ping = null, state = null;
            LineChannel window = null;
            // The handler answers every ping with a pong echoing its n. It replies through window,
            // which is assigned before any message can arrive.
            window = Connect(m =>
            {
                if ((string)m["t"] == "ping") { ping = m; window.Send(new JObject { ["t"] = "pong", ["n"] = m["n"] }); }
                if ((string)m["t"] == "state") state = m;
            });
            // The hello with role ui is what marks this connection as the window; pings and state
            // only flow after it.
            window.Send(new JObject { ["t"] = "hello", ["role"] = "ui", ["pid"] = 1 });
            Assert.True(TestData.WaitFor(() => ping != null, 6000));
            ui.SendState(new JObject { ["t"] = "state", ["screen"] = "login" });
            Assert.True(TestData.WaitFor(() => state != null, 3000));
            Assert.Equal("login", (string)state["screen"]);

            window.Send(new JObject { ["t"] = "volume", ["v"] = 40 });
            Assert.True(TestData.WaitFor(() => command != null, 3000));
            Assert.Equal(40, (int)command["v"]);

            Connect(_ => { }).Send(new JObject { ["t"] = "hello", ["role"] = "show" });
            Assert.True(TestData.WaitFor(() => shows == 1, 3000));
            Connect(_ => { }).Send(new JObject { ["t"] = "hello", ["role"] = "quit" });
            Assert.True(TestData.WaitFor(() => quits == 1, 3000));
            // Only a short wait, since the pong time and the open channel should already hold by
            // now.
            Assert.True(TestData.WaitFor(() => ui.MaxPongMs >= 0 && window.IsOpen, 100));
            // Closing the UI must drop the window's pipe from the supervisor's side.
            ui.CloseUi();
            Assert.True(TestData.WaitFor(() => !window.IsOpen, 3000));
        }
    }
}
