/*
 * Checks that joining a server which demands a password shows the mod's password prompt and sends
 * the typed text. A minimal in-test server accepts one loopback connection, answers the handshake
 * with a password demand and records the password field of the client's peer info. Pump advances
 * game frames and that connection together until a condition holds. The test starts the join from
 * the title menu, waits for the dialog, types into the field, clicks Connect and waits for the
 * password to arrive.
 */
using System;
using System.Linq;
using System.Threading;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace CyriBex.Tests
{
    /// <summary>Job 43, password half: a server that asks for a password while the client connects.</summary>
    public class JobsPasswordTests
    {
        /// <summary>The server's part of the handshake on a loopback socket: it asks for a password and keeps what arrives.</summary>
        private sealed class Server
        {
            /// <summary>
            /// The test reads the port this listener took back from Listener.Port.
            /// </summary>
            public readonly ZTcpListener Listener = new ZTcpListener(0);
            public ZRpc Rpc;
            public string Password;

            /// <summary>
            /// Gives up after 300 rounds of frames plus a 5 ms sleep, without failing; the asserts
            /// that follow detect a timeout.
            /// </summary>
            public void Pump(Func<bool> done)
            {
                for (int i = 0; i < 300 && !done(); i++)
                {
                    Play.Frames();
                    Thread.Sleep(5);
                    // Only the first connection is accepted; once Rpc is set, the listener isn't
                    // polled again.
                    if (Rpc == null && Listener.Accept() is ZTcpSocket socket)
                    {
                        Rpc = new ZRpc(socket);
                        // The true flag in this reply is what the test relies on to bring up the
                        // client's password dialog.
                        Rpc.Register("ServerHandshake", rpc => rpc.Invoke("ClientHandshake", true, "salt"));
                        Rpc.Register<ZPackage>("PeerInfo", (rpc, pkg) =>
                        {
                            // Skips the fields ahead of the password in the order the client
                            // writes them; reading them in another order would take the wrong
                            // string.
                            pkg.ReadLong(); pkg.ReadString(); pkg.ReadUInt(); pkg.ReadVector3(); pkg.ReadString();
                            Password = pkg.ReadString();
                        });
                    }
                    Rpc?.Update(0.02f);
                }
            }
        }

        [Fact]
        public void AServerAskingForAPasswordGetsTheSkinnedPromptAndTheTypedPassword()
        {
            Play.World();
            FejdStartup menu = Play.Title();
            var server = new Server();
            try
            {
                menu.m_joinServer = new ServerJoinData("127.0.0.1", (ushort)server.Listener.Port);
                // Cleared so that no password left from earlier is sent without the prompt.
                FejdStartup.ServerPassword = null;
                menu.JoinServer();
                server.Pump(() => ZNet.instance != null && ZNet.instance.InPasswordDialog());
                string screen = Play.Screen();
                Assert.Contains("Title: Password", screen);
                Assert.Contains("Connect", screen);
                // Nothing may be sent before the user confirms the dialog.
                Assert.Null(server.Password);
                Object.FindObjectsOfType<GuiInputField>().First(f => f.isActiveAndEnabled && f.name == "CyriBex.TextField").text = "hunter2";
                // The Connect button is found among active clickable controls by its child label
                // text.
                Selectable connect = Object.FindObjectsOfType<Selectable>().First(b => b is IPointerClickHandler && b.isActiveAndEnabled
                    && b.GetComponentsInChildren<TMP_Text>().Any(t => t.text == "Connect"));
                ((IPointerClickHandler)connect).OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
                server.Pump(() => server.Password != null);
                Assert.Equal("hunter2", server.Password);
            }
            finally
            {
                server.Listener.Stop();
                server.Rpc?.Dispose();
                Play.Title();
            }
            // Once back at the title, the password dialog must be gone.
            Assert.DoesNotContain("Title: Password", Play.Screen());
        }
    }
}
