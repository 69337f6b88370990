/*
 * Implements IConnector by passing each command, with its settings XML and record XML, to the
 * shared DriverManager instance and returning its success flag, with the result XML coming back
 * through the ref parameter.
 */
using System.Data.SqlClient;
using Dalladex.AccessConnector.Base;

namespace Dalladex.AmagConnector
{
    class Connector : IConnector
    {
        public bool ExecuteCommand(AcsCommands command, string settingsXml, string recordValuesXml, ref string resultXml)
        {
            return DriverManager.Instance.ExecuteCommand(command, settingsXml, recordValuesXml, ref resultXml);
        }  
    }
}
