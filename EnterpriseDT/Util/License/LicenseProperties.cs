using System;
using System.IO;              // StreamWriter

using KeyValidation;
using LicenseProducts;
using EnterpriseDT.Util.Debug;
namespace EnterpriseDT.Util.License
{
    /// <summary>
    /// Contains the owner, product id and expiry date of
    /// the license. Also contains utility methods for
    /// license checking and writing a license config file.
    /// </summary>	
	/// <remarks>
	/// <para>Config file properties:</para>
	/// <para>--------------------------------------------------</para>
	/// <para>An example config file for a <b>production</b> license is:</para>
	/// <code>
	/// &lt;?xml version="1.0" encoding="utf-8" ?&gt;
	///  &lt;configuration&gt;
	///   &lt;appSettings&gt;
	///       &lt;add key="license.owner"   value="Example Owner Ltd."/&gt;
	///       &lt;add key="license.product" value="EX1"/&gt;
	///       &lt;add key="license.key"     value="LICENSE-KEY-PLACEHOLDER"/&gt;
	///  &lt;/appSettings&gt;
	/// &lt;/configuration&gt;
	/// </code>
	/// <para>An example config file for a <b>trial</b> license is:</para>
	/// <code>
	/// &lt;?xml version="1.0" encoding="utf-8" ?&gt;
	///  &lt;configuration&gt;
	///   &lt;appSettings&gt;
	///       &lt;add key="license.owner"   value="Nobody in Particular"/&gt;
	///       &lt;add key="license.product" value="EX1"/&gt;
	///       &lt;add key="license.key"     value="TRIAL-LICENSE-KEY-PLACEHOLDER"/&gt;
	///  &lt;/appSettings&gt;
	/// &lt;/configuration&gt;
	/// </code>
	/// </remarks>
	/// <example>
    /// <para>Example reading a config file (app.config):</para>
    /// <code>
    /// &lt;?xml version="1.0" encoding="utf-8" ?&gt;
    /// &lt;configuration&gt;
    ///   &lt;appSettings&gt;
    ///       &lt;add key="license.owner"   value="Example Owner Ltd." /&gt;
    ///       &lt;add key="license.product" value="EX1" /&gt;
    ///       &lt;add key="license.key"     value="LICENSE-KEY-PLACEHOLDER" /&gt;
    ///   &lt;/appSettings&gt;
    /// &lt;/configuration&gt;
    /// </code>
    /// <para>The config file information will be included automatically when reading
    /// the property information from config file:</para>
    /// <code>
    /// string owner = ConfigurationSettings.AppSettings[LicenseProperties.OWNER];
    /// string product = ConfigurationSettings.AppSettings[LicenseProperties.PRODUCT];
    /// string licenseKey = ConfigurationSettings.AppSettings[LicenseProperties.LICENSE_KEY];
    /// LicenseProperties lp = new LicenseProperties(owner,licenseKey);
    /// </code>
    /// </example>
    public class LicenseProperties
    {
		/// <summary>
		/// Registry base path for the Express product series.
		/// </summary>
		public const string EX_BASE_REGISTRY_PATH = "Software\\Enterprise Distributed Technologies\\zalvoTro Express";
		/// <summary>
		/// Regsitry base path for the FTPnet PRO product series.
		/// </summary>
		public const string PRO_BASE_REGISTRY_PATH = "Software\\Enterprise Distributed Technologies\\zalvoTro PRO";
		/// <summary>
		/// Label for the license owner property as stored in the windows registry.
		/// </summary>
		public const string REGISTRY_LICENSE_OWNER_NAME = "LicenseOwner";
		/// <summary>
		/// Label for the license key property as stored in the windows registry.
		/// </summary>
		public const string REGISTRY_LICENSE_KEY_NAME = "LicenseKey";

        /// <summary>
        /// Name of the "license owner" property when reading config file.
        /// </summary>
        public const string OWNER = "license.owner";
        /// <summary>
        /// Name of the "product" property when reading config file.
        /// </summary>
        public const string PRODUCT = "license.product";
        /// <summary>
        /// Name of the "license key" property when reading config file.
        /// </summary>
        public const string LICENSE_KEY = "license.key";

        /// Parses the license key string
        private KeyValidator sd = new KeyValidator();
        /// <summary>
        /// Both stay null until the constructor runs; CheckLicense rejects the licence with code 4
        /// if either is null.
        /// </summary>
        private string _licenseKey = null;
        private string _licenseOwner = null;
        /// Whether license is a trial
        private bool _IsTrial = true;
        private bool _nightly = false;
        /// <summary>
        /// Tick zero is the earliest DateTime, so a licence that was never parsed counts as already
        /// expired.
        /// </summary>
        private DateTime _expiryDate = new DateTime(0);
		private static Logger log = Logger.GetLogger("LicenseProperties");
		/// <summary>
		/// Day, abbreviated month and four-digit year, separated by literal spaces, e.g. "05 Mar
		/// 2031". Month names follow the current culture.
		/// </summary>
		internal static readonly string ExpiryDateFormat = "dd' 'MMM' 'yyyy";

        /// <summary>
        /// Left at the enum default unless both owner and key are supplied.
        /// </summary>
        private NorremexProduct _productId;

		/// <summary>
		/// Determines if the license is a trial license.
		/// </summary>
		internal bool IsTrial()
		{ return _IsTrial; }

		/// <summary>
		/// Determines if the license is a legacy license.
		/// </summary>
		internal bool IsLegacy()
		{ return _nightly; }

		/// <summary>
		/// Obtains the expiry date of the license.
		/// </summary>
		public DateTime ExpiryDate 
		{ get { return _expiryDate; } }

		/// <summary>
		/// Obtains the NORREMEX product for this license.
		/// </summary>
		public NorremexProduct ProductId
		{ get { return _productId; }}

		/// <summary>
		/// Obtains the license owner.
		/// </summary>
		public string LicenseOwner
		{ get { return _licenseOwner; }}

		/// <summary>
		/// Obtains the license key.
		/// </summary>
		public string LicenseKey
		{ get { return _licenseKey; }}

        /// <summary>
        /// Write a license config file.
        /// </summary>
        /// <example>
        /// This example shows how to create a license config file based on license
        /// properties.
        /// <code>
        /// LicenseProperties.WriteLicenseDetailsToConfig(file, owner, licenseKey);
        /// </code>
        /// </example>
        /// <param name="file"> absolute path of the config file
        /// e.g. C:/file.dll.config ; /usr/file.dll.config </param>
        /// <param name="owner"> LicenseOwner determines the end user of the product </param>
        /// <param name="licenseKey"> The license key </param>
        public static void WriteLicenseDetailsToConfig(string file, string owner, string licenseKey)
		{
			// Declared outside the try so that the finally block can close the writer even when
			// writing fails part-way.
			StreamWriter sw = null;
			try
			{
				// The key is parsed before the file is opened, so its trial status, expiry and
				// product can go into the header comments. A key of the wrong shape throws here
				// from the flag parser, and no file is created.
				LicenseProperties props = new LicenseProperties(owner, licenseKey);
				sw = new StreamWriter(file);
                sw.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
                sw.WriteLine("<configuration>");
                sw.WriteLine("  <appSettings>");
                sw.WriteLine("    <!-- " + (props.IsTrial() ? "trial" : "production") + " licence -->");
                sw.WriteLine("    <!-- expires " +
                    props.ExpiryDate.ToString(ExpiryDateFormat) + " -->");

                // Owner and key are written as given, with no XML escaping. A quote or angle
                // bracket in them would produce an invalid config file.
                sw.WriteLine("    <add key=\"" + OWNER + "\" value=\"" + owner + "\"/>");
				// The product value is taken from the decoded key, not from any caller input.
				sw.WriteLine("    <add key=\"" + PRODUCT + "\" value=\"" + props.ProductId.ToString() + "\"/>");
				sw.WriteLine("    <add key=\"" + LICENSE_KEY + "\" value=\"" + licenseKey + "\"/>");
                sw.WriteLine("  </appSettings>");
                sw.WriteLine("</configuration>");
				sw.Flush();
			}
			catch(SystemException e)
			{
				// Any SystemException, including an IOException from opening the path, is rethrown
				// as a plain SystemException that keeps only the message.
				throw new SystemException("Failed to write license file: " + e.Message);
			}
			finally
			{
				// Errors from Close are swallowed so they cannot hide the exception already being
				// thrown from the try block.
				if(sw != null)
				{
					try
					{
						sw.Close();
					}
					catch(SystemException)
					{
						//ignore
					}
				}
			}
		}

        /// <summary>
        /// Write the license owner and key to the windows registry, under the current user's key
        /// at the given path.
        /// </summary>
        /// <param name="path"> registry path below HKEY_CURRENT_USER </param>
        /// <param name="owner"> LicenseOwner determines the end user of the product </param>
        /// <param name="licenseKey"> The license key </param>
        public static void WriteLicenseDetailsToRegistry(string path, string owner, string licenseKey)
		{
			using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path))
			{
				key.SetValue(REGISTRY_LICENSE_OWNER_NAME, owner);
				key.SetValue(REGISTRY_LICENSE_KEY_NAME, licenseKey);
			}
		}

        /// <param name="ownerStr"> The license owner obtains from {@link #OWNER}. </param>
        /// <param name="keyStr"> The license key obtained from {@link #LICENSE_KEY}. </param>
        public LicenseProperties(string ownerStr, string keyStr)
        {
            // Both values are stored even when null, so CheckLicense can report a missing owner or
            // key later.
            this._licenseOwner = ownerStr;
            this._licenseKey = keyStr;

			log.Debug("Owner={0}",_licenseOwner);

            // Decoding is skipped when either value is null. Expiry then stays at tick zero and
            // the licence stays marked as trial.
            if (this._licenseOwner != null && this._licenseKey != null)
            {
                this._expiryDate = sd.GetExpiryDate(this._licenseOwner, this._licenseKey);
				log.Debug("Expiry={0}",_expiryDate);
                bool[] flags = sd.GetFlags(this._licenseOwner, this._licenseKey);
                // This string is built only for the debug log and is not used after that.
                String fS = "";
                for (int i = 0; i < flags.Length; i++)
                {
                    fS = fS + "Flag " + i + "=" + flags[i];
                    if (i + 1 < flags.Length)
                    {
                        fS += ";";
                    }
                }
				log.Debug("Flags: {0}",fS);

                // An expiry equal to the current time also counts as passed.
                if (!(this._expiryDate.CompareTo(DateTime.Now) > 0))
                {                                    /* If expiry date has passed: */
                    // If the primary decode has lapsed, the key is decoded again with the
                    // alternate seed.
                    DateTime dt = sd.GetAlternateExpiryDate(this._licenseOwner, this._licenseKey);        /* check for new expiry date */
                    // Only a still-valid alternate date replaces the flags too. Trial status and
                    // product then come from the alternate decode.
                    if (dt.CompareTo(DateTime.Now) > 0)
                    {
                        flags = sd.GetAlternateFlags(_licenseOwner, _licenseKey);
                        _expiryDate = dt;
                    }
                    else if (dt.CompareTo(this._expiryDate) > 0)
                    {
                        this._expiryDate = dt;
                    }
                }
                // Flag 0 marks a trial. This assumes the decode produced at least one flag.
                _IsTrial = flags[0];
				_productId = ProductFactory.ProductFromFlags(flags);
				log.Debug("IsTrial={0},Product={1}",_IsTrial,_productId);
            }
        }

        /// <summary>
        /// Checks that the license is present, covers one of the required products and has not expired.
        /// </summary>
        public void CheckLicense(string clazz, NorremexProduct[] requiredProduct)
        {
			log.Debug("Owner={0},IsTrial={1},Product={2}",_licenseOwner,_IsTrial,_productId);
			// A missing owner or key is reported before the product check, so it wins over every
			// other failure.
			if(_licenseOwner == null || _licenseKey == null)
			{
				string msg = "License owner and/or key not found. Please set the LicenseOwner and LicenseKey properties.";
				log.Error(msg);
				throw new NORREMEXLicenseException(msg,4);
			}

			/* See if product is licensed for this class representation */
			bool found = false;
			// Any one match is enough. An empty array always fails with code 3.
			for(int i = 0; i < requiredProduct.Length; i ++)
			{
				if(_productId.Equals(requiredProduct[i]))
				{
					found = true;
					break;
				}
			}
			if(!found)
			{
				string msg = "Licensed product '" + _productId.ToString() + "' does not contain this class: '"
					+ clazz + "'";
				log.Error(msg);
				throw new NORREMEXLicenseException(msg,3);
			}

            // Expiry is checked last. Exception codes: 4 missing, 3 wrong product, 2 expired.
            if (DateTime.Compare(DateTime.Now, ExpiryDate) > 0)
            {
                string err = "The license has expired";
				log.Error(err + "(Expiry date: " + ExpiryDate.ToShortDateString() + ")");
                throw new NORREMEXLicenseException(err,2);
            }
			log.Debug("Licence expiry date: " + ExpiryDate.ToShortDateString());
			log.Debug(IsTrial() ? "Trial license" : "Production license");
		}
    }
}
