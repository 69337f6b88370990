/*
 * Implements IConnector by passing each command with its settings and record XML to the shared
 * DriverManager instance, which fills resultXml and returns success.
 */
using System;
using Dalladex.AccessConnector.Base;
using Dalladex.S2Connector;

namespace Dalladex.S2Connector
{
    class Connector : IConnector
    {
        public bool ExecuteCommand(AcsCommands command, string settingsXml, string recordValuesXml, ref String resultXml)
        {
            return DriverManager.Instance.ExecuteCommand(command, settingsXml, recordValuesXml, ref resultXml);
        }
    }
}
