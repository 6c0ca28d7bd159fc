/*
 * Keeps the link and decode flags behind Mk12Monitor's diagnostics. Connection flags follow the
 * latest message. CRC and buffer-overflow errors latch until a Mk12 frame arrives or data-connect
 * becomes true. GetDiagnostics turns the flags into either an empty Diagnostics or a list of
 * errors.
 */
using System.Collections.Generic;
using Norvilin.Robobase.Component.Communication.ByteStream;
using Norvilin.Robobase.Component.Driver.DataType;

namespace Norvilin.Robobase.Component.Driver.Joystick.Mk12 {
    public class Mk12MonitorState {
        /// <summary>
        /// All flags start false, so before any input the diagnostics report a serial connect error
        /// and a control release.
        /// </summary>
        private bool _isSerialConnect;
        private bool _isDecodeCrcError;
        private bool _isDecodeBufferError;
        private bool _isDataConnect;

        public void SetSerialConnect(bool isSerialConnect) {
            _isSerialConnect = isSerialConnect;
        }

        public void SetDecodeError(ByteStreamPackerError error) {
            // Other error kinds leave the flags unchanged.
            switch (error) {
                case ByteStreamPackerError.CrcFailure:
                    _isDecodeCrcError = true;
                    break;
                case ByteStreamPackerError.BufferOverflow:
                    _isDecodeBufferError = true;
                    break;
            }
        }

        public void SetDataConnect(bool isDataConnect) {
            _isDataConnect = isDataConnect;
            // A disconnect keeps any latched decode errors; only a reconnect clears them.
            if (!isDataConnect) return;
            _isDecodeBufferError = false;
            _isDecodeCrcError = false;
        }

        public void GetMk12Data() {
            _isDecodeBufferError = false;
            _isDecodeCrcError = false;
        }

        public Diagnostics GetDiagnostics() {
            if (_isSerialConnect && _isDataConnect && !_isDecodeBufferError && !_isDecodeCrcError) {
                return new Diagnostics();
            }

            // Errors are listed in a fixed order: serial, CRC, buffer overflow, control release;
            // for example, serial up, data connect false and a CRC error give the CRC and release
            // entries.
            var DiagnosticsList = new List<DriverErrorInfo>();
            if (!_isSerialConnect) {
                DiagnosticsList.Add(new DriverErrorInfo(DriverErrorCode.SerialConnectError, "Serial Connect Error"));
            }

            if (_isDecodeCrcError) {
                DiagnosticsList.Add(new DriverErrorInfo(DriverErrorCode.ByteStreamDecodeCrcError, "ByteStream Decode Crc Error"));
            }

            if (_isDecodeBufferError) {
                DiagnosticsList.Add(new DriverErrorInfo(DriverErrorCode.ByteStreamDecodeBufferOverflow, "ByteStream Decode Buffer Error"));
            }

            if (!_isDataConnect) {
                DiagnosticsList.Add(new DriverErrorInfo(DriverErrorCode.Mk12ControlRelease, "Mk12 Control Release"));
            }

            return new Diagnostics(DiagnosticsList);
        }
    }
}
