using System;
using System.Collections.Generic;
using System.Linq;

namespace Norvilin.Robobase.Component.Driver.DataType
{
    /// <summary>
    /// One fault of a device: its code and a readable message.
    /// </summary>
    [Serializable]
    public class DriverErrorInfo
    {
        public DriverErrorInfo()
        {
        }

        public DriverErrorInfo(DriverErrorCode code, string message)
        {
            Code = code;
            Message = message;
        }

        public DriverErrorCode Code { get; set; }
        public string Message { get; set; }

        public override string ToString() => $"{(int)Code} {Code}: {Message}";
    }

    /// <summary>
    /// A device's health report. No error infos means healthy.
    /// </summary>
    [Serializable]
    public class Diagnostics
    {
        public Diagnostics() : this(true)
        {
        }

        public Diagnostics(bool success)
        {
            Success = success;
        }

        public Diagnostics(IEnumerable<DriverErrorInfo> errorInfos)
        {
            ErrorInfos = errorInfos.ToList();
            Success = ErrorInfos.Count == 0;
        }

        public Diagnostics(bool success, DriverErrorCode code, string message)
        {
            Success = success;
            ErrorInfos.Add(new DriverErrorInfo(code, message));
        }

        public bool Success { get; set; }
        public List<DriverErrorInfo> ErrorInfos { get; set; } = new List<DriverErrorInfo>();

        /// <summary>The error infos one a line; empty when there are none.</summary>
        public string GenerateStringErrorInfos() => string.Join(Environment.NewLine, ErrorInfos);
    }
}
