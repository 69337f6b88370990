/*
 * Command entry point, with the same signature that ControlManager looks up by reflection.
 */
using System.Runtime.InteropServices;

namespace Dalladex.AccessConnector.Base
{
    [ComVisible(false)]
    public interface IConnector
    {
        bool ExecuteCommand(AcsCommands command, string settingsXml, string recordValuesXml, ref string resultXml);
    }
}
