using System;
using EnterpriseDT.Util.License;
using KeyValidation;
using Xunit;

namespace FtpShell.Tests
{
	/// <summary>
	/// The licence rules that every network job rests on, through LicenseProperties and
	/// KeyValidator as the connections use them. No key used here is valid: their check
	/// digits don't match, so each decodes to an expired date.
	/// </summary>
	public class LicenseTests
	{
		private const string Owner = "Test Owner Ltd";
		// 15 digits with wrong check digits; the flag digit decodes to the PRO edition
		private const string ProFlagsKey = "000000000007000";
		// the same with a flag digit that decodes to the Express edition
		private const string ExpressFlagsKey = "000000000000000";

		private static int Refusal(LicenseProperties props)
		{
			var ex = Assert.Throws<NORREMEXLicenseException>(
				() => props.CheckLicense("SecureFTPConnection", new NorremexProduct[1]));
			return ex.Reason;
		}

		[Fact]
		public void MissingOwnerOrKeyIsRefusedWithNoLicenseKey()
		{
			Assert.Equal(NORREMEXLicenseException.NO_LICENSE_KEY, Refusal(new LicenseProperties(null, ProFlagsKey)));
			Assert.Equal(NORREMEXLicenseException.NO_LICENSE_KEY, Refusal(new LicenseProperties(Owner, null)));
		}

		[Fact]
		public void KeyForAnotherProductIsRefusedWithWrongProduct()
		{
			var props = new LicenseProperties(Owner, ExpressFlagsKey);
			Assert.Equal(NorremexProduct.NorremexFTPnetExpress, props.ProductId);
			Assert.Equal(NORREMEXLicenseException.WRONG_PRODUCT, Refusal(props));
		}

		[Fact]
		public void KeyWithBadCheckDigitsIsExpired()
		{
			var validator = new KeyValidator();
			Assert.Equal(DateTime.MinValue, validator.GetExpiryDate(Owner, ProFlagsKey));
			Assert.Equal(DateTime.MinValue, validator.GetAlternateExpiryDate(Owner, ProFlagsKey));

			var props = new LicenseProperties(Owner, ProFlagsKey);
			Assert.Equal(NorremexProduct.NorremexFTPnetPRO, props.ProductId);
			Assert.True(props.ExpiryDate < DateTime.Now);
			Assert.Equal(NORREMEXLicenseException.LICENSE_EXPIRED, Refusal(props));
		}

		[Fact]
		public void MalformedKeyOrShortOwnerIsRefusedOnReading()
		{
			Assert.Throws<NORREMEXLicenseException>(() => new LicenseProperties(Owner, "1234-5678"));
			Assert.Throws<NORREMEXLicenseException>(() => new LicenseProperties("Bob", ProFlagsKey));
			Assert.Equal(DateTime.MinValue, new KeyValidator().GetExpiryDate(Owner, "1234-5678"));
		}
	}
}
