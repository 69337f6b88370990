/*
 * Implements IConnector by passing each command, with its settings and record XML, to the shared
 * DriverManager.Instance and returning its result unchanged.
 */
using Dalladex.AccessConnector.Base;

namespace Dalladex.BrivoConnector
{
    internal class Connector : IConnector
    {
        public bool ExecuteCommand(AcsCommands command, string settingsXml, string recordValuesXml, ref string resultXml)
        {
            return DriverManager.Instance.ExecuteCommand(command, settingsXml, recordValuesXml, ref resultXml);
        }
    }
}
