/*
 * Exception type with only a parameterless constructor and no message.
 */
using System;
using System.Management.Automation;

namespace UniversalHost {
    public class JobCancelledException : Exception {
        public JobCancelledException() { }
    }
}
