/*
 * Lets code outside the UI ask the hosting interface to exit.
 */
using System.Runtime.InteropServices;

namespace Dalladex.AccessConnector.Base
{
    [ComVisible(false)]
    public interface IAccessManagerUI
	{
        void ExitApp();
	}
}
