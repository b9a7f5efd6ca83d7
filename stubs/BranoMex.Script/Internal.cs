// Stand-in for the BranoMex.Script engine: a script value read as a boolean or a string, as a script would.
using System;
using System.Globalization;

namespace BranoMex.Script.EcmaScript.Internal
{
  public static class Utilities
  {
    public static bool GetObjAsBoolean(this object aValue)
    {
      if (aValue == null || aValue == Undefined.Instance) return false;
      if (aValue is bool) return (bool)aValue;
      if (aValue is string) return ((string)aValue).Length > 0;
      if (aValue is IConvertible) {
        var lNumber = Convert.ToDouble(aValue, CultureInfo.InvariantCulture);
        return lNumber != 0 && !Double.IsNaN(lNumber);
      }
      return true;
    }

    public static string GetObjAsString(this object aValue)
    {
      if (aValue == null || aValue == Undefined.Instance) return null;
      if (aValue is bool) return (bool)aValue ? "true" : "false";
      return Convert.ToString(aValue, CultureInfo.InvariantCulture);
    }
  }
}
