/*
 * Checks that JAccessConnector.ExecuteCommand returns false for the GE system type with an
 * AddVisitor command, and that it leaves the ref result string as it was.
 */
using System.Xml;
using Dalladex.AccessConnector;
using Dalladex.AccessConnector.Base;
using Xunit;

namespace Dalladex.Tests
{
    public class AccessConnectorTests
    {
        [Fact]
        public void UnsupportedAcsTypeReturnsFalseAndLeavesResult()
        {
            string resultXml = "untouched";
            bool result = new JAccessConnector().ExecuteCommand((int)AcsTypes.GE, (int)AcsCommands.AddVisitor,
                "<settings/>", "<recordvalues/>", ref resultXml);

            Assert.False(result);
            Assert.Equal("untouched", resultXml);
        }
    }
}
