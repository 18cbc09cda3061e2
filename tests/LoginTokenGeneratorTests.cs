/*
 * Checks LoginTokenGenerator tokens with xUnit by unwrapping their Base64 text and calling
 * DecodeLoginToken. A token reads as semicolon-ended fields s, e, w, u and m. Each test builds its
 * own generator, so none share state.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace AlsaTia.FotoWeb.Tests
{
  public class LoginTokenGeneratorTests
  {
    private const string Secret = "s3cret";

    /// <summary>
    /// Removes only the outer Base64 layer, giving the field text that the tests match or edit.
    /// </summary>
    private static string DecodedText(string token)
    {
      return Encoding.UTF8.GetString(Convert.FromBase64String(token));
    }

    [Fact]
    public void CreateLoginTokenCarriesTheFieldsAndTheDefaultPeriod()
    {
      LoginTokenGenerator generator = new LoginTokenGenerator(Secret);
      generator.UseForWidgets = true;

      // The pattern fixes the field order, 19-character timestamps and a 16-byte Base64 m value; w
      // reads True because UseForWidgets was set.
      Match m = Regex.Match(DecodedText(generator.CreateLoginToken("alice")),
        "^s=(.{19});e=(.{19});w=True;u=alice;m=[A-Za-z0-9+/]{22}==;$");

      Assert.True(m.Success);
      DateTime start = DateTime.ParseExact(m.Groups[1].Value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
      DateTime end = DateTime.ParseExact(m.Groups[2].Value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
      // With no ValidityPeriod set, e lies 30 minutes after s.
      Assert.Equal(TimeSpan.FromMinutes(30), end - start);
    }

    [Fact]
    public void DecodeLoginTokenGivesTheUserAndTheRemainingTime()
    {
      LoginTokenGenerator generator = new LoginTokenGenerator(Secret);
      string userName;
      TimeSpan remainingTime;

      Assert.True(generator.DecodeLoginToken(generator.CreateLoginToken("alice"), out userName, out remainingTime));
      Assert.Equal("alice", userName);
      // The range allows up to a minute between creating and decoding, but never the full 30
      // minutes.
      Assert.InRange(remainingTime, TimeSpan.FromMinutes(29), TimeSpan.FromMinutes(30) - TimeSpan.FromTicks(1));
    }

    [Fact]
    public void DecodeLoginTokenChecksTheMacAgainstTheCurrentSecret()
    {
      string token = new LoginTokenGenerator(Secret).CreateLoginToken("alice");
      LoginTokenGenerator other = new LoginTokenGenerator("other");
      string userName;
      TimeSpan remainingTime;

      Assert.False(other.DecodeLoginToken(token, out userName, out remainingTime));
      // A failed decode leaves userName null.
      Assert.Null(userName);

      // The same instance now accepts the token, so m is checked against the secret current at
      // decode time.
      other.EncryptionSecret = Secret;
      Assert.True(other.DecodeLoginToken(token, out userName, out remainingTime));
    }

    [Fact]
    public void DecodeLoginTokenRefusesAChangedOrExpiredToken()
    {
      LoginTokenGenerator generator = new LoginTokenGenerator(Secret);
      // Only u changes; s, e and m stay, so m no longer matches.
      string changed = DecodedText(generator.CreateLoginToken("alice")).Replace(";u=alice;", ";u=mallory;");
      string userName;
      TimeSpan remainingTime;

      Assert.False(generator.DecodeLoginToken(Convert.ToBase64String(Encoding.UTF8.GetBytes(changed)), out userName, out remainingTime));

      // A negative period puts e before s, so even a new token is expired.
      generator.ValidityPeriod = TimeSpan.FromMinutes(-1);
      Assert.False(generator.DecodeLoginToken(generator.CreateLoginToken("alice"), out userName, out remainingTime));
    }
  }
}
