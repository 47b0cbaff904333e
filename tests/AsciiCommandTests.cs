/*
 * Pins down the ASCII protocol's text format: how each command is spelled with its trailing
 * carriage return, how answers are picked out of surrounding noise, and how CalibrationInfo splits
 * its raw record into date, deviation and VCO.
 */
using System;
using Daldemex.Soltaria.Common.Protocol.ASCII;
using Daldemex.Soltaria.Common.Protocol.ASCII.Domain;
using Xunit;

namespace Soltaria.Tests
{
    public class AsciiCommandTests
    {
        [Fact]
        public void CommandStrings()
        {
            Assert.Equal("DEVNR?\r", DevNrCommand.ToCommandString());
            // Ten digits in, nine out: the set command keeps only the first nine characters, while
            // the shorter number on the next line passes unchanged.
            Assert.Equal("DEVNR123456789\r", SetDevNrCommand.ToCommandString("1234567890"));
            Assert.Equal("DEVNR1234\r", SetDevNrCommand.ToCommandString("1234"));
            Assert.Equal("ABGL?\r", CalibrationInfoCommand.ToCommandString());
            // The date goes out as two-digit year, month and day joined by hyphens, so 17 May 2024
            // gives 24-05-17.
            Assert.Equal("ABGL24-05-17\r", SetCalibrationDateCommand.ToCommandString(new DateTime(2024, 5, 17)));
            Assert.Equal("NSF?\r", GetFwVersionCommand.ToCommandString());
            Assert.Equal("ICCID?\r", GetICCIDCommand.ToCommandString());
            Assert.Equal("LOG1\r", new SetLogCommand(true).ToCommandString());
            Assert.Equal("LOG0\r", new SetLogCommand(false).ToCommandString());
            Assert.Equal("CLR\r", new ClearMemoryCommand().ToCommandString());
            Assert.Equal("STD\r", new SetSettingsToDefaultCommand().ToCommandString());
        }

        [Fact]
        public void AnswersAreParsed()
        {
            Assert.Equal("230312045", DevNrCommand.TryParse("DEVNR230312045\r"));
            // The answer need not start the input: leading bytes and text after the carriage
            // return are skipped.
            Assert.Equal("230312045", DevNrCommand.TryParse("xxDEVNR230312045\r\nLOG noise"));
            Assert.Null(DevNrCommand.TryParse("ABGL24-05-17\r"));
            Assert.Equal("8949012345678901234", GetICCIDCommand.TryParse("ICCID8949012345678901234\r\n"));
            // An ICCID with only three digits gives an empty string, not the null that
            // DevNrCommand gives for a missing prefix.
            Assert.Equal(string.Empty, GetICCIDCommand.TryParse("ICCID123\r"));
            Assert.Equal(string.Empty, SetDevNrCommand.TryParse(string.Empty));
            // This parser returns only the echoed command word, not the number.
            Assert.Equal("DEVNR", SetDevNrCommand.TryParse("DEVNR230312045\r"));
            Assert.Equal("23.3C", GetFwVersionCommand.TryParse("NSF V23.3C\r\n"));
            Assert.Equal(string.Empty, GetFwVersionCommand.TryParse("NSF\r"));
            Assert.Equal("0", SetLogCommand.TryParse("LOG0\r"));
            Assert.Equal("CLR", ClearMemoryCommand.TryParse("CLR\r"));
            Assert.Null(SetSettingsToDefaultCommand.TryParse("?\r"));
            Assert.Equal("24-05-17,+0.00012,VCO = 32768", CalibrationInfoCommand.TryParse("ABGL24-05-17,+0.00012,VCO = 32768\r").RawData);
            Assert.Equal("24-05-17", CalibrationInfoCommand.TryParse("\r\nABGL24-05-17,+0.00012,VCO = 32768\r").Date);
        }

        [Fact]
        public void CalibrationInfoFields()
        {
            var info = new CalibrationInfo { RawData = "24-05-17,+1.00250,VCO = 32768" };
            Assert.Equal("24-05-17", info.Date);
            Assert.Equal("+1.00250", info.Deviation);
            // The deviation's digits are read as an integer without the decimal point: +1.00250
            // gives 100250, and -0.00012 below gives -12.
            Assert.Equal(100250, info.DeviationNumber);
            Assert.Equal(32768, info.VCO);
            Assert.True(info.IsCalibrated());

            Assert.Equal(-12, new CalibrationInfo { RawData = "24-05-17,-0.00012,VCO = 1" }.DeviationNumber);

            // The record of an uncalibrated device: without deviation digits the number is 0, and
            // the unreadable VCO falls back to the default.
            var uncalibrated = new CalibrationInfo { RawData = "00-00-00,--,VCO = ?????" };
            Assert.Equal(0, uncalibrated.DeviationNumber);
            Assert.Equal(CalibrationInfo.DEFAULT_VCO_VALUE, uncalibrated.VCO);
            Assert.False(uncalibrated.IsCalibrated());

            Assert.Equal(CalibrationInfo.DEFAULT_VCO_VALUE, new CalibrationInfo().VCO);
        }
    }
}
