/*
 * Lazy per-type singleton. The static constructor runs once for each T and builds the instance by
 * reflection through a non-public constructor.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace Dalladex.AccessConnector.Base
{
    [ComVisible(false)]
    public static class Singleton<T> where T : class
    {
        public static readonly T Instance;

        static Singleton()
        {
            // CreateInstance with NonPublic lets T keep its parameterless constructor private, as
            // ControlManager does.
            Instance = typeof(T).InvokeMember(typeof(T).Name,
            BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.CreateInstance, null, null, null) as T;
        }
    }
}
