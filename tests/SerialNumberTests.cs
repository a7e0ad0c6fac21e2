/*
 * Tests the check digit that GetSerialNumber appends to a MAC, and the -1 that BarcodeChecksum
 * returns for codes it refuses.
 */
using Drarerio.BBus.Core;
using Xunit;

public class SerialNumberTests
{
    [Fact]
    public void SerialNumberEndsWithTheCheckDigitOfTheMac()
    {
        var bus = BBusComunication.Instance;
        // 7-digit MAC "1111111" + placeholder, padded to 14: 0000001111111|0 -> sum 3*4 + 1*3 = 15.
        Assert.Equal("11111115", bus.GetSerialNumber("1111111"));
        // A short MAC is padded with zeros to seven digits before its check digit.
        Assert.Equal("00001236", bus.GetSerialNumber("123"));
    }

    [Theory]
    [InlineData("1234567A", -1)]
    [InlineData("123456789", -1)]
    [InlineData("1111111111111", 6)]
    [InlineData("11111111", 5)]
    [InlineData("111111111111", 7)]
    [InlineData("11111111111111", 3)]
    public void BarcodeChecksumWeighsTheDigitsOrRefusesTheCode(string code, int expected)
    {
        // Codes with a letter or with nine digits give -1.
        Assert.Equal(expected, BBusComunication.Instance.BarcodeChecksum(code));
    }
}
