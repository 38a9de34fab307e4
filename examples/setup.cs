// A setup script's part, for Mono's csharp shell on the IIS stand-in (see the README): it turns
// the log on, creates RSDIIS and makes the calls given after "--", each a C# call on RSDIIS such
// as 'InstallSCWebSite()' or 'SetIPSecurity("Default Web Site/OSC_Web/", 0)', printing what each
// returns.
using Garranix.Classes;
using Garranix.Classes.IIS.Wrapper;
using Garranix.InstallScript.Export;

var log = TORLADORLog.InitLog(true);
var rsdiis = new RSDIIS();
foreach (var call in Args)
{
    var result = Evaluator.Evaluate("rsdiis." + call);
    var list = result as System.Collections.IEnumerable;
    Console.WriteLine("{0} returned {1}", call, list == null || result is string ? result : string.Join(", ", list.Cast<object>()));
}
