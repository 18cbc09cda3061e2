using System;

namespace AlsaTia.FotoWeb.Example
{
  /// <summary>
  /// Creates a login token for each user name given and decodes it again.
  /// Usage: dotnet run --project example -- SECRET USER [USER...]
  /// </summary>
  public static class Program
  {
    public static int Main(string[] args)
    {
      if (args.Length < 2)
      {
        Console.Error.WriteLine("usage: dotnet run --project example -- SECRET USER [USER...]");
        return 1;
      }

      LoginTokenGenerator generator = new LoginTokenGenerator(args[0]);
      for (int i = 1; i < args.Length; i++)
      {
        string token = generator.CreateLoginToken(args[i]);
        string userName;
        TimeSpan remainingTime;
        bool valid = generator.DecodeLoginToken(token, out userName, out remainingTime);

        Console.WriteLine("{0}: {1}", args[i], token);
        Console.WriteLine("  valid: {0}, user name: {1}, remaining time: {2}", valid, userName, remainingTime);
      }
      return 0;
    }
  }
}
