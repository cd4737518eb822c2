using System;
using Xunit;

namespace BRANELIA.Tests
{
    /// <summary>The relay's jobs end to end: the built BRANELIARelay.exe between the stand-in in
    /// stubs/ and panels on TCP.</summary>
    public class LinkTests
    {
        /// <summary>
        /// The exact lines a panel receives for link up, link down and an empty snapshot.
        /// </summary>
        const string Up = "{\"event\":\"relay_status\",\"data\":{\"connected\":true}}";
        const string Down = "{\"event\":\"relay_status\",\"data\":{\"connected\":false}}";
        const string Empty = "{\"event\":\"snapshot\",\"data\":[]}";

        static Proc Relay(int serverPort, int panelPort, string host = "localhost:")
        {
            // The host is given with the port appended, for example "localhost:" and 5000 become
            // "localhost:5000".
            var relay = Proc.Relay("--key=" + Proc.Key + " --host=" + host + serverPort + " --port=" + panelPort);
            // Waiting for this line means panels opened next are not refused.
            relay.WaitFor("listening on 127.0.0.1:" + panelPort);
            return relay;
        }

        // ============================================================ link

        [Fact]
        public void PanelsGetTheLinkStateAndTheSnapshot()
        {
            int sp = Proc.FreePort(), pp = Proc.FreePort();
            using (var server = Proc.Server(sp))
            using (var relay = Relay(sp, pp, "https://localhost:"))
            using (var early = new Panel(pp))
            {
                // The key is shown masked, with only its first four and last four characters
                // visible.
                Assert.Contains("key      : abcd********ijkl", relay.Output);
                Assert.Contains("upstream : wss://localhost:" + sp + "/connector/socket.io/", relay.Output);
                early.Until(Up);
                // Every event is passed on, api_key_authenticated among them.
                Assert.Equal(Empty, early.Until("snapshot"));
                // A panel that joins later gets the last link state and snapshot at once, in that
                // order, as its first two lines.
                using (var late = new Panel(pp))
                {
                    Assert.Equal(Up, late.Next());
                    Assert.Equal(Empty, late.Next());
                }
            }
        }

        [Fact]
        public void ARefusedKeyStopsTheRelay()
        {
            int sp = Proc.FreePort(), pp = Proc.FreePort();
            using (var relay = Relay(sp, pp))
            using (var panel = new Panel(pp))
            using (var server = Proc.Server(sp, "another-key"))
            {
                Assert.Equal("{\"event\":\"error\",\"data\":{\"message\":\"Invalid API key\"}}", panel.Until("\"error\""));
                Assert.Equal(Down, panel.Next());
                // A refused key ends the relay with exit code 0 and no retries afterwards.
                Assert.Equal(0, relay.Exit());
                string after = relay.Output.Substring(relay.Output.IndexOf("STOPPED: the API key was refused", StringComparison.Ordinal));
                Assert.DoesNotContain("reconnecting", after);
            }
        }

        [Fact]
        public void ALostLinkIsRetriedAfterTheBackoff()
        {
            int sp = Proc.FreePort(), pp = Proc.FreePort();
            using (var relay = Relay(sp, pp))
            using (var panel = new Panel(pp))
            {
                // Disposing the server drops the link once the panel has seen it up.
                using (var server = Proc.Server(sp)) { panel.Until(Up); }
                panel.Until(Down);
                // With no server the call gets no HTTP answer.
                panel.Send("REQ\t7\tGET\t/automatedTrades");
                // Status 0 means the call got no HTTP answer.
                Assert.Contains("\"id\":7,\"status\":0", panel.Until("api_response"));
                relay.WaitFor("reconnecting in 2s");
                using (var server = Proc.Server(sp))
                {
                    panel.Until(Up);
                    string log = relay.Output;
                    // The backoff doubles, so 1s must be logged before 2s.
                    Assert.True(log.IndexOf("reconnecting in 1s", StringComparison.Ordinal) < log.IndexOf("reconnecting in 2s", StringComparison.Ordinal), log);
                }
            }
        }

        // ============================================================ panels

        [Fact]
        public void ApiCallsAreProxiedToTheServer()
        {
            int sp = Proc.FreePort(), pp = Proc.FreePort();
            using (var server = Proc.Server(sp))
            using (var relay = Relay(sp, pp))
            using (var panel = new Panel(pp))
            {
                Assert.Equal(Empty, panel.Until("snapshot"));

                // The new snapshot and the answer travel on different links, so either may come
                // first.
                panel.Send("REQ\t1\tpost\t/automatedTrades\t{\"symbol\":\"EURUSD\"}");
                string both = panel.Next() + panel.Next();
                Assert.Contains("{\"event\":\"api_response\",\"data\":{\"id\":1,\"status\":201,\"body\":{\"symbol\":\"EURUSD\",\"id\":1}}}", both);
                Assert.Contains("{\"event\":\"snapshot\",\"data\":[{\"symbol\":\"EURUSD\",\"id\":1}]}", both);

                panel.Send("REQ\t2\tGET\t/automatedTrades");
                Assert.Equal("{\"event\":\"api_response\",\"data\":{\"id\":2,\"status\":200,\"body\":[{\"symbol\":\"EURUSD\",\"id\":1}]}}", panel.Next());
                panel.Send("REQ\t3\tGET\t/nothing");
                Assert.Equal("{\"event\":\"api_response\",\"data\":{\"id\":3,\"status\":404,\"body\":{\"message\":\"Not found\"}}}", panel.Next());
                // A path without a leading slash is refused by the relay itself with status 0.
                panel.Send("REQ\t4\tGET\tautomatedTrades");
                Assert.Equal("{\"event\":\"api_response\",\"data\":{\"id\":4,\"status\":0,\"body\":{\"message\":\"bad path\"}}}", panel.Next());
                // A line that is not a REQ gets no answer: the next line is the answer to 5.
                panel.Send("hello");
                panel.Send("REQ\t5\tDELETE\t/automatedTrades/9");
                Assert.Contains("\"id\":5,\"status\":404", panel.Next());

                // Past the relay's read buffers, a message comes in several pieces, and the
                // three-byte characters are split between them.
                string note = new string('€', 30000);
                panel.Send("REQ\t6\tPOST\t/automatedTrades\t{\"note\":\"" + note + "\"}");
                both = panel.Next() + panel.Next();
                Assert.Contains("{\"event\":\"snapshot\",\"data\":[{\"symbol\":\"EURUSD\",\"id\":1},{\"note\":\"" + note + "\",\"id\":2}]}", both);
            }
        }

        [Fact]
        public void AClosedPanelIsDropped()
        {
            int pp = Proc.FreePort();
            // No server listens on this port, so the link stays down and each new panel gets Down
            // first.
            using (var relay = Relay(Proc.FreePort(), pp))
            using (var stays = new Panel(pp))
            {
                using (var leaves = new Panel(pp))
                {
                    // Receiving Down shows that the second panel is attached.
                    Assert.Equal(Down, leaves.Next());
                    relay.WaitFor("panel connected  (2 attached)");
                }
                relay.WaitFor("panel disconnected  (1 attached)");
            }
        }
    }
}
