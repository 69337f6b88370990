/*
 * Exposes a COM entry point whose method casts the integer system type and command to AcsTypes and
 * AcsCommands, then hands them with both XML strings to ControlManager.Instance.
 */
using System;
using Dalladex.AccessConnector.Base;
using System.Runtime.InteropServices;

namespace Dalladex.AccessConnector
{
    [ComVisible(true)]
    [Guid("E93DC028-3A58-47ef-8D73-2DB5E425A301")]
    [ClassInterface(ClassInterfaceType.None)]
    public class JAccessConnector : IAccessConnector
    {
        public bool ExecuteCommand(int acsType, int command, String settingsXml, String recordValuesXml, ref String resultXml)
        {
            // resultXml is passed by ref so the callee can fill it.
            return ControlManager.Instance.ExecuteCommand(
                (AcsTypes)acsType, (AcsCommands)command, settingsXml, recordValuesXml, ref resultXml);
        }
    }
}
