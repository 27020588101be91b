/*
 * Stands in for the companion process that talks to the game over TCP and checks that the game
 * answers its requests. Companion listens on a loopback port and stores that port in
 * GameScene.companionPort, so each test creates it before the GameScene. One background thread
 * accepts a single connection and queues every line that arrives as a JSON object. Send writes
 * requests to that connection, and Receive, Reply and Request play frames until a matching message
 * is in the queue. Dispose stops the listener and resets the port.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// The test listens as the companion process, on a free port of this machine.
/// </summary>
public sealed class Companion : IDisposable
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port, which is read back from LocalEndpoint
    /// once the listener has started.
    /// </summary>
    readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
    /// <summary>
    /// Concurrent because the accept thread enqueues while the test thread scans the queue in
    /// Receive.
    /// </summary>
    readonly ConcurrentQueue<JObject> _received = new ConcurrentQueue<JObject>();
    /// <summary>
    /// Set by the accept thread once the game has connected; Send waits for it to be non-null
    /// before writing.
    /// </summary>
    StreamWriter _writer;

    public Companion()
    {
        _listener.Start();
        GameScene.companionPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // A background thread, so a listener that is never connected to does not keep the test
        // process alive; it accepts only one client.
        new Thread(() =>
        {
            // Any failure, such as Stop in Dispose ending a pending AcceptTcpClient or the
            // connection breaking, ends the thread without a report.
            try
            {
                var stream = _listener.AcceptTcpClient().GetStream();
                _writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
                var reader = new StreamReader(stream);
                string line;
                // ReadLine gives null when the game closes the connection, which ends the loop;
                // each line holds one JSON message.
                while ((line = reader.ReadLine()) != null)
                {
                    _received.Enqueue(JObject.Parse(line));
                }
            }
            catch (Exception)
            {
            }
        }) { IsBackground = true }.Start();
    }

    public void Send(int id, int messageId, object data)
    {
        // Plays frames for up to 5 seconds until the accept thread has set the writer.
        Assert.True(FrameLoop.RunUntil(() => _writer != null, 5), "the game did not connect");
        // Data is serialized twice: the envelope carries it as a JSON string, so "hello" travels
        // as the text "\"hello\"", and replies come back the same way.
        _writer.WriteLine(JsonConvert.SerializeObject(new { kind = "request", id, messageId, data = JsonConvert.SerializeObject(data) }));
    }

    /// <summary>
    /// Plays frames until a message of the kind and id comes; returns its data, or null.
    /// </summary>
    public string Receive(string kind, Func<JObject, bool> which, float seconds = 3)
    {
        JObject found = null;
        FrameLoop.RunUntil(() =>
        {
            // Messages are never dequeued, so FirstOrDefault gives the oldest match, and a second
            // call with the same filter finds the same message again.
            found = _received.FirstOrDefault(m => (string)m["kind"] == kind && which(m));
            return found != null;
        }, seconds);
        // Null when nothing matched within the given seconds, because found is then never set.
        return (string)found?["data"];
    }

    public string Reply(int id, float seconds = 3) => Receive("reply", m => (int)m["id"] == id, seconds);

    public string Request(int messageId) => Receive("request", m => (int)m["messageId"] == messageId);

    public void Dispose()
    {
        GameScene.companionPort = 1;
        _listener.Stop();
    }
}

public class CompanionTests
{
    [Fact]
    public void TheCompanionsRequestsAreAnswered()
    {
        using (var companion = new Companion())
        using (var scene = new GameScene())
        {
            companion.Send(1, 0, "hello");
            Assert.Equal("\"hello\"", companion.Reply(1));
            companion.Send(2, 6, null);
            Assert.Equal("0", companion.Reply(2));

            companion.Send(3, 1, new { x = 1, y = 1 });
            companion.Reply(3);
            var marker = Object.FindObjectsOfType<Transform>(false).Single(t => t.name == "TutorialMarker(Clone)");
            Assert.Equal(scene.game.physicalStage.tiles[1, 1].transform.position, marker.position);
            companion.Send(4, 2, new { x = 1, y = 1 });
            companion.Reply(4);
            Assert.True(marker == null);

            companion.Send(5, 10, "Moving");
            companion.Reply(5);
            Assert.Equal("Moving", scene.Text("TutorialTitle"));
            companion.Send(6, 11, "pt-BR");
            companion.Reply(6);
            Assert.Equal("Jogar", scene.Text("PlayButton/Label"));

            // Replies do not follow the order of requests: 9 is answered at once, while 7 stays
            // unanswered until the store button is clicked and 8 until a session has been played.
            companion.Send(7, 7, null);
            companion.Send(8, 3, "finishedRunningSession");
            companion.Send(9, 5, null);
            Assert.Equal("true", companion.Reply(9));
            Assert.Null(companion.Reply(7, 0.5f));
            scene.Do("click StoreButton");
            Assert.Equal("null", companion.Reply(7));

            scene.Play();
            Assert.Equal("\"finishedRunningSession\"", companion.Reply(8));
            companion.Send(10, 4, null);
            var stats = JObject.Parse(companion.Reply(10));
            // After one played session, message 4 reports 1 session ran and 2 coins collected in
            // the last play.
            Assert.Equal((1, 2), ((int)stats["numberOfSessionsRan"], (int)stats["lastPlayStats"]["collectedCoins"]));

            companion.Send(11, 9, null);
            companion.Reply(11);
            // Message 9 leaves the game not ready to play, and the scene is then waited back to
            // ready before it is disposed.
            Assert.Equal(GridIdleGame.PlayState.notReadyToPlay, scene.game.playState);
            scene.WaitUntilReady();
        }
    }

    [Fact]
    public void StoreTutorialStepsAnswerAtOnceOrWhenTheirConditionComes()
    {
        using (var companion = new Companion())
        using (var scene = new GameScene())
        {
            // Steps 0 to 7 are all sent with message 8; steps 0, 1, 2 and 4 to 7 answer at once,
            // and step 3 answers only after a purchase.
            for (int step = 0; step < 8; step++)
            {
                companion.Send(step, 8, step);
            }
            Assert.Equal(new[] { "0", "1", "0" }, new[] { 0, 1, 2 }.Select(step => companion.Reply(step)));
            Assert.Equal(new[] { "4", "5", "6", "0" }, new[] { 4, 5, 6, 7 }.Select(step => companion.Reply(step)));
            Assert.Null(companion.Reply(3, 0.5f));

            scene.Do("key LeftShift Backspace");
            scene.Do("click StoreButton");
            scene.Do("click PurchaseButton 2");
            // Step 3 answers only once coins are added, the store is opened and the second
            // purchase button is clicked.
            Assert.Equal("3", companion.Reply(3));
            scene.WaitUntilReady();
            scene.Do("click StoreButton");

            companion.Send(8, 8, 8);
            // Step 8 has no reply within half a second and answers "0" only after the fourth
            // purchase button is clicked.
            Assert.Null(companion.Reply(8, 0.5f));
            scene.Do("click PurchaseButton 4");
            Assert.Equal("0", companion.Reply(8));

            companion.Send(9, 8, 9);
            companion.Reply(9);
            Assert.Equal(4, Object.FindObjectsOfType<StageUI>(false).Length);
        }
    }

    [Fact]
    public void TheGameTellsTheCompanionOfStagesLivesAchievementsAndTheLastStagesCoins()
    {
        using (var companion = new Companion())
        using (var scene = new GameScene())
        {
            var progress = scene.game.currentGameData.progressData;
            progress.collectedCoins = 1000;
            foreach (var (stage, upgrade) in new[] { (0, 1), (1, 0), (2, 4), (2, 0), (3, 2) })
            {
                scene.game.UnlockUpgrade(stage, upgrade);
            }
            // Message 1 is sent once per unlocked stage, so the filter matches on its data as well
            // and finds "1", "2" and "3" in turn.
            Assert.Equal(new[] { "1", "2", "3" }, new[] { 1, 2, 3 }.Select(index => companion.Receive("request", m => (int)m["messageId"] == 1 && (string)m["data"] == index.ToString())));
            Assert.Equal("1", companion.Request(3));
            Assert.Equal("\"GridMaster\"", companion.Request(4));

            progress.collectedCoins = 15;
            scene.game.NotifyCoinsChanged();
            // Dropping the coins to 15 and notifying the game makes it send message 5.
            Assert.Equal("\"WaitingForIdleGameLastStage\"", companion.Request(5));
        }
    }
}
