/*
 * COM-exposed counterpart of ControlManager.ExecuteCommand that takes integer codes in place of
 * the AcsTypes and AcsCommands enums.
 */
using System;
using System.Runtime.InteropServices;
using Dalladex.AccessConnector.Base;

namespace Dalladex.AccessConnector
{
    /// <summary>
    /// A fixed Guid keeps the interface identity stable for COM clients across builds.
    /// </summary>
    [Guid("5495E9B9-FF67-4579-95E4-A185C567EAC0")]
    [ComVisible(true)]
    public interface IAccessConnector
    {
        bool ExecuteCommand(int acsType, int command, string settingsXml, string recordValuesXml, ref string resultXml);
    }
}
