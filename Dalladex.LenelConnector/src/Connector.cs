/*
 * Implements the connector interface by handing every command and its XML payloads to the shared
 * driver manager instance.
 */
namespace Dalladex.LenelConnector
{
    using AccessConnector.Base;

    internal class Connector : IConnector
    {
        public bool ExecuteCommand(AcsCommands command, string settingsXml, string recordValuesXml, ref string resultXml)
            => DriverManager.Instance.ExecuteCommand(command, settingsXml, recordValuesXml, ref resultXml);
    }
}
