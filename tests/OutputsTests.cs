/*
 * Checks the two output-condition parsers and the message parser.
 * DeserializeOutputConditionsFromJSON and DeserializeOutputConditionsFromXML each turn a map of
 * queue names to conditions into an ordered list of key-value pairs, where a null value marks a
 * queue that takes every message. FluxMessage.DeserializeObject turns a JSON body object into a
 * dictionary.
 */
using MIROLIX.Flux.Queues;
using System.Collections.Generic;
using Xunit;

namespace BackEnd.Tests
{
    public class OutputsTests
    {
        [Fact]
        public void JsonGivesEachQueueItsConditionsInOrderAndNullForAlways()
        {
            // A condition without EqualValue keeps its PropertyName and leaves EqualValue null.
            var outputs = Outputs.DeserializeOutputConditionsFromJSON(
                "{\"outA\":[{\"PropertyName\":\"Kind\",\"EqualValue\":\"A\"}],\"outB\":[{\"PropertyName\":\"Kind\",\"EqualValue\":\"B\"},{\"PropertyName\":\"Urgent\"}],\"all\":null}");

            Assert.Equal(new[] { "outA", "outB", "all" }, outputs.ConvertAll(o => o.Key));
            Assert.Equal("Kind", Assert.Single(outputs[0].Value).PropertyName);
            Assert.Equal("A", outputs[0].Value[0].EqualValue);
            Assert.Equal(2, outputs[1].Value.Count);
            Assert.Null(outputs[1].Value[1].EqualValue);
            Assert.Null(outputs[2].Value);
        }

        [Fact]
        public void XmlGivesAListEvenForASingleCondition()
        {
            // Each child element of the root is one condition for the queue it is named after.
            // Repeating an element, as outB does, adds to that queue's list, and an empty element
            // gives null.
            var outputs = Outputs.DeserializeOutputConditionsFromXML(
                "<Flux><outA><PropertyName>Kind</PropertyName><EqualValue>A</EqualValue></outA>"
                + "<outB><PropertyName>Kind</PropertyName><EqualValue>B</EqualValue></outB><outB><PropertyName>Urgent</PropertyName></outB>"
                + "<all /></Flux>");

            Assert.Equal(new[] { "outA", "outB", "all" }, outputs.ConvertAll(o => o.Key));
            Assert.Equal("A", Assert.Single(outputs[0].Value).EqualValue);
            Assert.Equal(new[] { "Kind", "Urgent" }, outputs[1].Value.ConvertAll(c => c.PropertyName));
            Assert.Null(outputs[2].Value);
        }

        [Fact]
        public void MessageBodyObjectComesBackAsDictionaryAndJsonNullAsNull()
        {
            FluxMessage message = FluxMessage.DeserializeObject("{\"Id\":\"m1\",\"Body\":{\"Kind\":\"A\",\"Count\":2}}");

            var body = Assert.IsType<Dictionary<string, object>>(message.Body);
            Assert.Equal("m1", message.Id);
            Assert.Equal("A", body["Kind"]);
            // JSON integers come back as long, hence 2L.
            Assert.Equal(2L, body["Count"]);
            // The JSON literal null gives a null message rather than an exception.
            Assert.Null(FluxMessage.DeserializeObject("null"));
        }
    }
}
