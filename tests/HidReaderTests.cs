using System;
using System.Collections.Generic;
using System.IO;
using ReaderManagement;
using Xunit;

namespace Tests
{
    // HIDReader against the native hid.dll/setupapi.dll stand-in (stubs/native), which holds one reader.
    [Collection("hid")]
    public class HidReaderTests
    {
        [Fact]
        public void R21_HidReader_Registers_Serial_Reset_CdcMode()
        {
            HIDReader reader = Assert.Single(HIDReader.ScanForReader());
            Assert.Equal("GALNEREL RFID Reader S/N: 20240815 FW-Version: 2.07", reader.ToString());

            Assert.True(reader.SetConfigRegister(5, 0x2A));
            Assert.Equal(0x2A, reader.GetConfigRegister(5));
            Assert.True(reader.ResetDevice());

            List<string> errors = new List<string>();
            reader.receivedErrorMessage += (s, e) => errors.Add(e.Msg);
            // Register 0x90 is refused: the call gives false and raises receivedErrorMessage once
            // with the text "Illegal access".
            Assert.False(reader.SetConfigRegister(0x90, 1));
            Assert.Equal(new[] { "Illegal access" }, errors);

            // After CDC mode bit 0x40 of register 0 reads clear and the scan no longer lists the
            // reader.
            Assert.True(reader.SetIntoCDCMode());
            Assert.Equal(0, reader.GetConfigRegister(0) & 0x40);
            Assert.Empty(HIDReader.ScanForReader());
            Assert.True(reader.SetConfigRegister(0, 0x40));

            // a reader that is gone: no value read from it, no reset reported
            HIDReader gone = new HIDReader("\\\\?\\hid#vid_20db&pid_0013#gone");
            // With no device behind the path, reading a register throws IOException, while the
            // serial and firmware queries give null and the reset gives false.
            Assert.Throws<IOException>(() => gone.GetConfigRegister(5));
            Assert.Null(gone.GetSerial());
            Assert.Null(gone.GetFWVersion());
            Assert.False(gone.ResetDevice());
        }
    }
}
