// Does PERCo's part: creates the COM object and asks it to confirm a card shown at a reader.
//   COMVerifyExample <identifier> <timeout in seconds> <reader name>
// It reads $HOME/Torlarex/PercoIntegration/server_config.json (%ProgramData% on Windows).
using System;
using COMServer;

if (args.Length != 3)
{
    Console.WriteLine("usage: COMVerifyExample <identifier> <timeout in seconds> <reader name>");
    return 2;
}

ICOMVerify verify = new COMVerify();
string denyReason = "";
string errorMessage = "";
int result = verify.Verify(args[0], int.Parse(args[1]), args[2], 0, ref denyReason, ref errorMessage);

Console.WriteLine($"Verify: {result}");
Console.WriteLine($"ADenyReason: {denyReason}");
Console.WriteLine($"AErrorMessage: {errorMessage}");
return result;
