// Stand-in for the Xheo licensing library: its provider never grants a licence.
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Xheo.Licensing {
  public class ExtendedLicense : License {
    private string licenseKey;
    private string type;

    internal ExtendedLicense(string licenseKey, string type) {
      this.licenseKey = licenseKey;
      this.type = type;
    }

    public override string LicenseKey {
      get { return licenseKey; }
    }

    public string Type {
      get { return type; }
    }

    // No registration can be done with this stand-in, so the form only says so.
    public bool ShowRegistrationForm() {
      MessageBox.Show("This copy of " + Application.ProductName + " is not registered (" + type + " licence).", Application.ProductName);
      return false;
    }

    public override void Dispose() {
    }
  }

  public class ExtendedLicenseProvider : LicenseProvider {
    public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
      if (allowExceptions) {
        throw new LicenseException(type, instance, "No valid licence was found for " + type.FullName + ".");
      }
      return null;
    }
  }
}
