/*
 * Checks that a reader built on the JSON-RPC bridge reads the selection text and start from a
 * connected peer and sends a selection back to it. It shares the peer helper and the per-test
 * setup and teardown of the other part of this test class.
 */
using System;
using System.Collections.Concurrent;
using AppWriter.Readers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AppWriter.Tests
{
    public partial class WebSocketTests
    {
        [Fact]
        public void WebSocketReader_ReadsSelectionAndSelectsRange_ThroughActivePeer()
        {
            var selectText = new BlockingCollection<JToken>();
            // The peer answers IsActive with true and gives fixed values for the selection reads.
            // It queues the SelectText parameters so the test can inspect them after the call.
            ConnectPeer((method, parameters) =>
            {
                switch (method)
                {
                    case "IsActive": return true;
                    case "ReadSelection": return "brown fox";
                    case "GetSelectionStart": return 10;
                    case "SelectText": selectText.Add(parameters); return null;
                    default: return null;
                }
            }, new BlockingCollection<JObject>(), out _);

            var reader = new WebSocketReader(IntPtr.Zero);

            Assert.True(reader.TryParse());
            Assert.Equal("brown fox", reader.ReadSelection(out _));
            Assert.Equal(10, reader.SelectionStart);
            reader.SelectText(4, 5);
            Assert.True(selectText.TryTake(out var selected, 5000));
            // Parameters arrive as JSON tokens, so casting to string gives "4" and "5" whether the
            // reader sent them as numbers or as strings.
            Assert.Equal("4", (string)selected["startIndex"]);
            Assert.Equal("5", (string)selected["length"]);
        }
    }
}
