// FastAuthSDK example: a caller that registers licences, shows OTP codes and answers requests.
// Licences are kept in the phone's secure storage (here a folder named by ESSENTIALS_DATA).
using System;
using System.Linq;
using System.Threading.Tasks;
using FastAuthSDK;
using FastAuthSDK.Models;

namespace FastAuthSDK.Example
{
    /// <summary>
    /// Command-line driver that runs one SDK call chosen by the first argument and turns the
    /// outcome into an exit code: 1 when an exception escapes or when register or pendings report
    /// an error, 2 after printing the usage text when no case matches, and otherwise 0.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed for unknown commands and also for known commands with the wrong number of
        /// arguments, because each case's when guard lets such input fall past the switch.
        /// </summary>
        const string Usage = @"usage:
  register <server url> <username> <password> [fcm token]
  otpauth <otpauth link>
  licences
  otp
  pendings list|sign|deny
  notifications list|sign|reject
  fcm <token>";

        public static async Task<int> Main(string[] args)
        {
            var sdk = CrossFastAuthSDK.Current;
            try
            {
                // FirstOrDefault gives null when there are no arguments; null matches no case, so
                // control reaches the usage text.
                switch (args.FirstOrDefault())
                {
                    case "register" when args.Length >= 4:
                        var fcmToken = args.ElementAtOrDefault(4);
                        // The optional fifth argument becomes a provider that ignores the sender
                        // id and returns the same token for every sender; without it, null is
                        // passed instead of a provider.
                        var result = await sdk.RegisterLicensesAsync(args[1], args[2], args[3], fcmToken == null ? null : (senderId) => Task.FromResult(fcmToken));
                        foreach (var license in result.Licenses) Console.WriteLine($"registered {license.Type} {license}");
                        if (result.Licenses.Count == 0) Console.WriteLine("no licence left to register");
                        foreach (var error in result.AggregateException?.InnerExceptions ?? Enumerable.Empty<Exception>()) Console.WriteLine($"error: {error.Message}");
                        // Registration can partly succeed: licences registered before an error are
                        // printed above, yet any collected error still makes the exit code 1.
                        return result.AggregateException == null ? 0 : 1;
                    case "otpauth" when args.Length == 2:
                        Console.WriteLine($"registered {await sdk.RegisterAsync(OTPAuthLink.From(args[1]))}");
                        return 0;
                    case "licences":
                        foreach (var license in await sdk.Storage.GetLicensesAsync())
                        {
                            Console.WriteLine(license is FastAuthLicense fastAuth ? $"{license.Type} {license} server {fastAuth.ServerUrl}" : $"{license.Type} {license}");
                        }
                        return 0;
                    case "otp":
                        foreach (var license in await sdk.Storage.GetTOTPLicensesAsync())
                        {
                            // GetOTPSecondsLeft is called without the licence, once per printed
                            // line.
                            Console.WriteLine($"{license}: {sdk.GetOTP(license)} ({sdk.GetOTPSecondsLeft()} s left)");
                        }
                        return 0;
                    case "pendings" when args.Length == 2:
                        // Captured by the error callback and read only after HandlePendingsAsync
                        // returns, so any reported server error turns the exit code into 1.
                        var failed = false;
                        await sdk.HandlePendingsAsync(async pendings =>
                        {
                            foreach (var pending in pendings)
                            {
                                Console.WriteLine($"{pending.Purpose} '{pending.NotificationTitle}' '{pending.NotificationBody}' until {pending.ExpirationTimestamp}");
                                // With sign or deny, each pending is answered and awaited before
                                // the next one is printed, so requests are handled in list order.
                                if (args[1] == "sign") await sdk.SignAsync(pending);
                                if (args[1] == "deny") await sdk.DenyAsync(pending);
                                if (args[1] != "list") Console.WriteLine(args[1] == "sign" ? "  signed" : "  denied");
                            }
                        }, error =>
                        {
                            failed = true;
                            Console.WriteLine($"error from {error.Account.ServerUrl}: {error.Error.Message}");
                            return Task.CompletedTask;
                        });
                        return failed ? 1 : 0;
                    case "notifications" when args.Length == 2:
                        // Server errors here are only printed and leave the exit code at 0, unlike
                        // the pendings case.
                        var notifications = await sdk.GetNotificationsAsync(error => Console.WriteLine($"error from {error.Account.ServerUrl}: {error.Error.Message}"));
                        foreach (var notification in notifications)
                        {
                            // The title and body shown below come from decoding the notification's
                            // base64 challenge; if decoding throws, the outer catch ends the run
                            // with exit code 1 and later notifications are not handled.
                            var challenge = NotificationChallenge.FromBase64(notification.Challenge);
                            // The u format prints the expiration as a sortable universal date and
                            // time ending in Z.
                            Console.WriteLine($"#{notification.Id} '{challenge.Data.Title}' '{challenge.Data.Body}' until {notification.Expiration:u}");
                            if (args[1] == "sign") await sdk.SignAsync(notification);
                            if (args[1] == "reject") await sdk.DenyAsync(notification);
                            if (args[1] != "list") Console.WriteLine(args[1] == "sign" ? "  signed" : "  rejected");
                        }
                        return 0;
                    case "fcm" when args.Length == 2:
                        // Every sender id gets the token given on the command line; each result
                        // carries one licence, its status and the exception message when there is
                        // one.
                        foreach (var update in await sdk.UpdateFCMTokenAsync((senderId) => Task.FromResult(args[1])))
                        {
                            Console.WriteLine($"{update.License}: {update.Status} {update.Exception?.Message}");
                        }
                        return 0;
                }
            }
            catch (Exception e)
            {
                // Any exception thrown by a command ends here with its message and exit code 1.
                Console.WriteLine($"error: {e.Message}");
                return 1;
            }
            // Reached only when no case returned, including a guard that failed on the argument
            // count.
            Console.WriteLine(Usage);
            return 2;
        }
    }
}
