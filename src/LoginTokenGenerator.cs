using System;
using System.IO;

using System.Security.Cryptography;
using System.Text;
using System.Globalization;

namespace AlsaTia.FotoWeb
{
  /// <summary>
  /// This class encapsulates the logic for creating valid single sign on login
  /// tokens for use with a FotoWeb site. Just create an instance of this
  /// class and then call <c>CreateLoginToken(String)</c>. The resulting token can
  /// then be appended to a FotoWeb URL using ampersand (&amp;). This will automatically
  /// log the user in when the URL is displayed i the FotoWeb Web Client. 
  /// </summary>
  public class LoginTokenGenerator
  {
    /// <summary>
    /// Create a new login token generator.
    /// </summary>
    /// <param name="encryptionSecret">The encryption secret specified in FotoAdmin.
    /// This is used to create the cryptographic hashes used in verification
    /// of the data in the login token.</param>
    public LoginTokenGenerator(string encryptionSecret)
    {
      _encryptionSecret = encryptionSecret;
      _validityPeriod = TimeSpan.FromMinutes(30);
    }

    /// <summary>
    /// This property controls how long the login token will be valid (default 30
    /// minutes. This means that the token can be used to login the user to FotoWeb
    /// at any time in this time period. After the time period has elapsed the login
    /// attempt will fail and the user will have to logon the traditional way.
    /// </summary>
    public TimeSpan ValidityPeriod 
    {
      get
      {
        return _validityPeriod;
      }
      set
      {
        _validityPeriod = value;
      }
    }

    /// <summary>
    /// If this property is set to true, the login token will allow users to sign
    /// into the FotoWeb Wizards and other widgets. The default is to sign into
    /// the FotoWeb Web Client.
    /// </summary>
    public bool UseForWidgets 
    {
      get
      {
        return _useForWidgets;
      }
      set
      {
        _useForWidgets = value;
      }
    }

    public string EncryptionSecret 
    {
      get
      {
        return _encryptionSecret;
      }
      set
      {
        _encryptionSecret = value;
      }
    }

    /// <summary>
    /// Create a login token that can be used to auto-login a user to FotoWeb. The
    /// resulting login token can be added to regular FotoWeb URL's
    /// </summary>
    /// <param name="username">The username to sign in with</param>
    /// <returns>A login token that can be appended to regular URL's.</returns>
    public string CreateLoginToken(string username) 
    {
      DateTime start = DateTime.UtcNow;
      DateTime end =  start + _validityPeriod;

      // The bool is written as "True" or "False". With the default 30 minutes, e is s plus 30
      // minutes.
      string data = string.Format("s={0};e={1};w={2};u={3};",
        ToUniversalDateTimeString(start),
        ToUniversalDateTimeString(end),
        _useForWidgets,
        username);

      // The MAC covers the data including its trailing ';', and the "m=" field is appended last,
      // so decoding can split at the last ";m=".
      data += "m=" + CreateStringMac(data) + ";";			
      byte[] utf8Data = StringAsUtf8ByteArray(data);

      return Convert.ToBase64String(utf8Data);
    }

    /// <summary>
    /// Decode the given login token. This method is normally not used. It
    /// is here to allow testing and to double check the validity of a token.
    /// </summary>
    /// <param name="token">The string token generated in <c>CreateLoginToken(String)</c>.</param>
    /// <param name="userName">(output) the username of the token</param>
    /// <param name="remainingTime">(output) The validity period of the time if the
    /// token is valid.</param>
    /// <returns>True if the given token is valid 
    /// (<c>userName</c> and <c>remainingTime</c> parameters will then also be valid)
    /// </returns>
    public bool DecodeLoginToken(string token, out string userName, out TimeSpan remainingTime) 
    {
      userName = null;
      remainingTime = TimeSpan.Zero;

      byte[] tokenBytes;
      try
      {
        // Malformed Base64 makes the token invalid instead of throwing.
        tokenBytes = Convert.FromBase64String(token);
      }
      catch (FormatException)
      {
        return false;
      }
      string decodedToken = Utf8ByteArrayToString(tokenBytes);

      int macStart = decodedToken.LastIndexOf(";m=");
      // An empty MAC would make the Length-1 below negative, so it is rejected here.
      if (macStart < 0 || macStart + 3 == decodedToken.Length)
        return false;

      // Keep the ';' before "m=" so the data matches exactly the string that was hashed when the
      // token was created.
      string data = decodedToken.Substring(0, macStart+1);
      string mac  = decodedToken.Substring(macStart+3);
      // Drops the ';' that CreateLoginToken appends after the MAC.
      mac = mac.Substring(0, mac.Length-1);

      // A mismatch means the data was altered or the token was made with a different secret.
      if (mac != (CreateStringMac(data)))
        return false;

      userName = GetParamFromTokenData(data, "u");
      DateTime start = ParseUniversalDateTimeString(GetParamFromTokenData(data, "s"));
      DateTime end = ParseUniversalDateTimeString(GetParamFromTokenData(data, "e"));

      if (DateTime.UtcNow < start)
        return false;

      if (DateTime.UtcNow > end)
        return false;

      // For example, a token decoded 10 minutes after its start has 20 minutes left.
      remainingTime = end - DateTime.UtcNow;
      return true;
    }

    #region PRIVATE METHODS + FIELDS

    private string ToUniversalDateTimeString(DateTime date) 
    {
      // Fixed format and invariant culture let ParseExact read it back. Sub-second precision is
      // dropped.
      return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    private DateTime ParseUniversalDateTimeString(string dateString) 
    {
      return DateTime.ParseExact(dateString, "yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture);
    }
    
    private string GetParamFromTokenData(string data, string prmName) 
    {
      prmName += "=";
      int paramStart = data.IndexOf(prmName) + prmName.Length;
      int paramEnd = data.IndexOf(";", paramStart);

      return data.Substring(paramStart, paramEnd-paramStart);
    }

    private string CreateStringMac(string data) 
    {
      // The secret goes after the data, so create and decode must append it the same way.
      data += "es=" + _encryptionSecret;
      byte[] utf8Data =  StringAsUtf8ByteArray(data);
      using MD5 md5Summer = new MD5CryptoServiceProvider();

      byte[] md5Sum = md5Summer.ComputeHash(utf8Data);
      // The 16-byte MD5 digest becomes a 24-character Base64 string ending in "==".
      return Convert.ToBase64String(md5Sum);
	}

    private byte[] StringAsUtf8ByteArray(string data) 
    {
      MemoryStream s = new MemoryStream(100);
      // No byte order mark is written, so the bytes hashed and encoded start directly with the
      // data.
      StreamWriter w = new StreamWriter(s, new System.Text.UTF8Encoding(false,false));
      w.Write(data);
      w.Flush();

      return s.ToArray();
    }

    private string Utf8ByteArrayToString(byte[] data) 
    {
      MemoryStream s = new MemoryStream(data);
      StreamReader sr = new StreamReader(s, Encoding.UTF8);

      return sr.ReadToEnd();
    }

    private TimeSpan _validityPeriod;
    private bool _useForWidgets;
    private string _encryptionSecret;

    #endregion

  }
}
