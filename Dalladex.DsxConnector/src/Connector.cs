using Dalladex.AccessConnector.Base;

namespace Dalladex.DsxConnector
{
    /// <summary>
    /// Connector
    /// </summary>
    class Connector : IConnector
    {
        #region Methods

        /// <summary>
        /// Execute an action included in the AcsCommands-enum
        /// </summary>
        /// <param name="command">The command to execute, can be AddVisitor, ModifyVisitor, DeleteVisitor or GetBadgeIdColumnName</param>
        /// <param name="settingsXml">XML with all settings needed by the connector</param>
        /// <param name="recordValuesXml">XML with values as they are stored in the database</param>
        /// <param name="resultXml">XML with the result from the connector after is has completed</param>
        /// <returns>Result of the driver manager</returns>
        public bool ExecuteCommand(AcsCommands command, string settingsXml, string recordValuesXml, ref string resultXml)
        {
            // All work and result XML come from the shared driver manager instance; this class
            // holds no state.
            return DriverManager.Instance.ExecuteCommand(command, settingsXml, recordValuesXml, ref resultXml);
        }

        #endregion
    }
}
