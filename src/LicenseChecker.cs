/*
 * Validates the product license through the licensing library and caches the result. On first use,
 * the license file is copied from an embedded resource into the startup folder if it is not there,
 * so validation can find it. IsProductLicensed treats only a license whose type is "registered",
 * in any case, as licensed. CheckRegistration uses that answer to show the registration form or an
 * unlicensed notice.
 */
using System;
using System.IO;
using System.Windows.Forms;

using Xheo.Licensing;
using KidsProgramming;

/// <summary>
/// This class is used for the license of the application.  This
/// application uses a custom license from XHEO.com.
/// </summary>
internal class LicenseChecker {
  private static ExtendedLicense license = null;

  static LicenseChecker() {
    // Check for the license, if its not there then install it
    string licenseFile = Path.Combine(Application.StartupPath, "KPLV1.lic");
    if (!File.Exists(licenseFile)) {
      ExtractLicenseFile();
    }
  }

  /// <summary>
  /// Gets the license for the application
  /// </summary>
  public static ExtendedLicense Licensing {
    get {
      try {
        // If we have the cached version of the license, then
        // return that
        if (license != null) {
          return license;
        }
        // Otherwise we need to check the license
        license = System.ComponentModel.LicenseManager.Validate(typeof(LicensedProduct), LicensedProduct.LicenseKey) as ExtendedLicense;
        return license;
      } catch (Exception e) {
        Logging.LogError(e);
      }
      // Product is not licensed at all so return null
      return null;
    }
  }

  /// <summary>
  /// Checks to see if the product is licensed.
  /// </summary>
  /// <returns>True if the product is licensed, false if its not.</returns>
  public static bool IsProductLicensed {
    get {
      if (Licensing == null) {
        return false;
      }
      return (Licensing.Type.ToLower() == "registered");
    }
  }

  /// <summary>
  /// Shows the registration form, or a notice when there is no
  /// license at all, if the product is not registered.
  /// </summary>
  /// <param name="mainForm"></param>
  internal static void CheckRegistration(Form mainForm) {
    // Locking on the type keeps two callers from showing the registration form at once.
    lock (typeof(LicenseChecker)) {
      try {
        if (!IsProductLicensed) {
          if (license != null) {
            license.ShowRegistrationForm();
          } else {
            MessageBox.Show("This is an unlicensed copy of " + Application.ProductName, Application.ProductName);
          }
        }
      } catch (Exception e) {
        KidsProgramming.Logging.LogError(e);
        // Clearing the cache makes the next Licensing call validate afresh.
        license = null;
      }
    }
  }


  /// <summary>
  /// Installs the license file
  /// </summary>
  internal static void ExtractLicenseFile() {
    try {
      string outputFile = Path.Combine(Application.StartupPath, "KPLV1.lic");

      // When the resource is absent nothing is written, and any I/O error is logged rather than
      // thrown.
      Stream licenseFileStream = typeof(LicenseChecker).Assembly.GetManifestResourceStream("KPLTechPreview.KPLV1.lic");
      if (licenseFileStream != null) {
        StreamReader reader = new StreamReader(licenseFileStream);

        using (StreamWriter newLicenseWriter = File.CreateText(outputFile)) {
          newLicenseWriter.Write(reader.ReadToEnd());
        }
      }
    } catch (Exception e) {
      KidsProgramming.Logging.LogError(e);
    }
  }
}
