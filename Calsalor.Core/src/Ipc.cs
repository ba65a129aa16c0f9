/*
 * Builds the engine pipe name and the engine and window mutex names from AppPaths.UserKey, so each
 * user gets separate ones. The Local\ prefix limits the mutexes to the current session.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Calsalor.Core
{
    /// <summary>Motor ile pencere arasındaki adlar.</summary>
    public static class Ipc
    {
        public static string EnginePipe => "calsalor-motor-" + AppPaths.UserKey;
        public static string EngineMutex => @"Local\calsalor-motor-" + AppPaths.UserKey;
        public static string UiMutex => @"Local\calsalor-pencere-" + AppPaths.UserKey;
    }
}
