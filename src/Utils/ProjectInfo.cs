/*
 * Exposes a version string through one shared instance, substituting "0.0" when the stored value
 * is empty.
 */
using System;
using Janus.Debug;
using Exception = System.Exception;

namespace Janus.ProjectInfo
{
    public class ProjectInfo
    {
        /// <summary>
        /// Created once during type initialization; callers read version through this instance.
        /// </summary>
        public static readonly ProjectInfo ProgInfo = new ProjectInfo();

        private string _version = "1.1.1";

        public string version
        {
            get
            {
                if (_version.Length > 0)
                {
                    return _version;
                }
                else {
                    return "0.0";
                }
            }
        }
    }
}
