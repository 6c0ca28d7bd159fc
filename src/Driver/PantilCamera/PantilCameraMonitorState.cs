/*
 * Holds the driver health flags that PantilMonitor updates from its inputs, and turns them into a
 * Diagnostics report. Two flags track the serial and camera links, and six latch decode and device
 * errors once seen. Error flags stay set until SetConnect(true) clears them, so a single bad frame
 * keeps showing until the camera link is reported up again.
 */
using Norvilin.Robobase.Component.Communication.ByteStream;
using Norvilin.Robobase.Component.Driver.DataType;
using System;
using System.Collections.Generic;

namespace Norvilin.Robobase.Component.Driver.PantilCamera
{
    public class PantilCameraMonitorState
    {
        /// <summary>
        /// Both links start down, so a report requested before any signal lists both connection
        /// errors.
        /// </summary>
        private bool _isSerialConnect = false;
        private bool _isConnect = false;

        /// <summary>
        /// Parser-side faults from the byte stream, latched by SetDecodeError.
        /// </summary>
        private bool _isDecodeCrcError = false;
        private bool _isDecodeBufferError = false;

        /// <summary>
        /// Faults the camera itself reported, latched by SetPantilError.
        /// </summary>
        private bool _isPantilNoHeadError = false;
        private bool _isPantilLengthError = false;
        private bool _isPantilCrcError = false;
        private bool _isPantilcmdError = false;

        public void SetSerialConnect(bool isSerialConnect)
        {
            _isSerialConnect = isSerialConnect;
        }

        public void SetConnect(bool isConnect)
        {
            // A true signal clears all six error flags, while false leaves them as they are. The
            // serial flag is not touched here.
            if(isConnect == true)
            {
                _isDecodeCrcError = false;
                _isDecodeBufferError = false;

                _isPantilNoHeadError = false;
                _isPantilLengthError = false;
                _isPantilCrcError = false;
                _isPantilcmdError = false;
            }
            _isConnect = isConnect;
        }

        public void SetDecodeError(ByteStreamPackerError error)
        {
            // Only CrcFailure and BufferOverflow are latched; any other error value, including
            // Success, changes nothing.
            switch(error)
            {
                case ByteStreamPackerError.CrcFailure:
                    _isDecodeCrcError = true;
                    break;
                case ByteStreamPackerError.BufferOverflow:
                    _isDecodeBufferError = true;
                    break;
                default:
                    break;
            }
        }

        public void SetPantilError(PantilCameraErrorType errorType)
        {
            // Each of the four listed types sets its own flag, and other values are ignored.
            switch (errorType)
            {
                case PantilCameraErrorType.NoHeader:
                    _isPantilNoHeadError = true;
                    break;
                case PantilCameraErrorType.ErrorLength:
                    _isPantilLengthError = true;
                    break;
                case PantilCameraErrorType.CrcError:
                    _isPantilCrcError = true;
                    break;
                case PantilCameraErrorType.WrongCommand:
                    _isPantilcmdError = true;
                    break;
                default:
                    break;
            }
        }

        public Diagnostics GetDiagnostics()
        {
            // The healthy case needs both links up and every error flag clear, and returns a
            // Diagnostics built with no error list.
            if(_isSerialConnect == true & _isConnect == true &
                _isDecodeBufferError == false & _isDecodeCrcError == false &
                _isPantilNoHeadError == false & _isPantilLengthError == false &
                _isPantilCrcError == false & _isPantilcmdError == false)
            {
                return new Diagnostics();    
            }
            else
            {
                // Entries are added in a fixed order. Example: serial up, camera down and a
                // latched decode CRC failure give two entries, PantilConnectError then
                // ByteStreamDecodeCrcError.
                var errors = new List<DriverErrorInfo>();
                if(_isSerialConnect == false)
                {
                    // Each entry pairs a DriverErrorCode with a fixed text.
                    errors.Add(new DriverErrorInfo(DriverErrorCode.SerialConnectError,"Serial Connect Error"));
                }
                if(_isConnect == false)
                {
                    errors.Add(new DriverErrorInfo(DriverErrorCode.PantilConnectError,"PantilCamera Connect Error"));
                }
                if(_isDecodeCrcError == true)
                {
                    errors.Add(new DriverErrorInfo(DriverErrorCode.ByteStreamDecodeCrcError,"ByteStream Decode Crc Error"));
                }
                if(_isDecodeBufferError == true)
                {
                    errors.Add(new DriverErrorInfo(DriverErrorCode.ByteStreamDecodeBufferOverflow,"ByteStream Decode Buffer Error"));
                }
                if(_isPantilNoHeadError == true)
                {
                    errors.Add(new DriverErrorInfo(DriverErrorCode.PantilCameraNoHeader,"PantilCamera No Head Error"));
                }
                if(_isPantilLengthError == true)
                {
                    errors.Add(new DriverErrorInfo(DriverErrorCode.PantilCameraErrorLength,"PantilCamera Length Error"));
                }
                if(_isPantilCrcError == true)
                {
                    errors.Add(new DriverErrorInfo(DriverErrorCode.PantilCameraErrorCrc,"PantilCamera Crc Error"));
                }
                if(_isPantilcmdError == true)
                {
                    errors.Add(new DriverErrorInfo(DriverErrorCode.PantilCameraErrorCmd,"PantilCamera Command Error"));
                }

                return new Diagnostics(errors);
            }   
        }
    }
}
