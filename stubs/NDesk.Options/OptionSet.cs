// Stand-in for NDesk.Options (not served here): its OptionSet, handing the option parsing on
// to the served Mono.Options, which grew out of NDesk.Options and keeps its API.
namespace NDesk.Options
{
    public class OptionSet : Mono.Options.OptionSet
    {
    }
}
