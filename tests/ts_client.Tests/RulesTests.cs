/*
 * Checks helpers that run without the server. Error codes map to messages whether given as int or
 * string, and an unknown code gives an empty string. Prices and weights round to their decimals
 * and format with a comma for decimals and a dot for thousands. A Product built from POS
 * parameters parses its fields and rejects bad ones.
 */
using System;
using Xunit;

namespace ts_client.Tests
{
    public class RulesTests
    {
        [Fact]
        public void PipeErrorCodesGiveTheirMessages()
        {
            Assert.Equal("Weight not stable", ExceptionsScale.getErrorMessage(104));
            Assert.Equal("Tare not zero", ExceptionsScale.getErrorMessage("112"));
            Assert.Equal("Printer image file error", ExceptionsScale.getErrorMessage("226"));
            Assert.Equal("", ExceptionsScale.getErrorMessage("99999"));
        }

        [Fact]
        public void NumbersRoundToTheirDecimalsAndFormatForTheScale()
        {
            Assert.Equal(1.23, FormatedNumbersUtil.roundPrice(1.231));
            Assert.Equal(1.1, FormatedNumbersUtil.roundPrice(1.1));
            Assert.Equal(2.5, FormatedNumbersUtil.roundPrice(2.5));
            Assert.Equal(0.5, FormatedNumbersUtil.roundWeight(0.5001));
            Assert.Equal("2,50", FormatedNumbersUtil.getFormatedPriceToApplication(2.5));
            Assert.Equal("0,125", FormatedNumbersUtil.getFormatedWeightToApplication(0.125));
            Assert.Equal("1.234,50", FormatedNumbersUtil.getFormatedPrice(1234.5));
        }

        [Fact]
        public void ProductFromPosParametersIsValidated()
        {
            // The price string "1,500" parses to 1500, and the null last element becomes a tare of
            // 0.
            Product product = new Product(new object[] { "Pears", "1,500", "U", "3", null });
            Assert.Equal(1500, product.UnitPrice);
            Assert.Equal("U", product.Type);
            Assert.Equal(3, product.Weight);
            Assert.Equal(0, product.Tare);
            // A negative price, type X, a negative tare and a one-element array each throw a plain
            // Exception.
            Assert.Throws<Exception>(() => new Product(new object[] { "Pears", "-1", "W", "0", "0" }));
            Assert.Throws<Exception>(() => new Product(new object[] { "Pears", "100", "X", "0", "0" }));
            Assert.Throws<Exception>(() => new Product(new object[] { "Pears", "100", "W", "0", "-5" }));
            Assert.Throws<Exception>(() => new Product(new object[] { "Pears" }));
        }
    }
}
