// Stand-in for the fpOpenConnector-service Windows service (not the real service): hosts the
// library's ILowLevelService with NetTcpBinding on 127.0.0.1 and calls its subscribers back through
// the callback channel. It keeps control units with their elements, in the forms NetworkManager
// reads: M_FPOPENCONNECTOR, readers RR<n>, tags TAG<n> with uid, rrident, antenna, rssi, blocksize
// and dataspace. They come from a state file, one control unit a line: "<name> key=value;key=value".
// The file is watched: a line that appears, changes or goes away sends the create (followed by a
// change notice with all its elements), change or destroy notice. Common_Config adds a reader RR<n>
// with the address and parameters it was given; the address is only data, nothing connects to it.
// Usage: mono LowLevelService.exe <port> <state file>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using ReaderManagement.LowLevelService;

[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
class LowLevelService : ILowLevelService
{
    readonly string stateFile;
    readonly object sync = new object();
    readonly Dictionary<string, Dictionary<string, string>> units;
    readonly HashSet<string> configured = new HashSet<string>();
    readonly List<ILowLevelServiceCallback> subscribers = new List<ILowLevelServiceCallback>();

    public LowLevelService(string stateFile)
    {
        this.stateFile = stateFile;
        units = ReadState();
    }

    Dictionary<string, Dictionary<string, string>> ReadState()
    {
        Dictionary<string, Dictionary<string, string>> read = new Dictionary<string, Dictionary<string, string>>();
        foreach (string line in File.ReadAllLines(stateFile).Where(l => l.Trim().Length > 0))
        {
            string[] parts = line.Trim().Split(new[] { ' ' }, 2);
            read[parts[0]] = (parts.Length > 1 ? parts[1] : "").Split(';').Where(e => e.Contains('='))
                .ToDictionary(e => e.Substring(0, e.IndexOf('=')), e => e.Substring(e.IndexOf('=') + 1));
        }
        return read;
    }

    public void Watch()
    {
        DateTime seen = File.GetLastWriteTimeUtc(stateFile);
        while (true)
        {
            Thread.Sleep(100);
            DateTime now = File.GetLastWriteTimeUtc(stateFile);
            if (now == seen) continue;
            seen = now;
            lock (sync)
            {
                Dictionary<string, Dictionary<string, string>> state = ReadState();
                foreach (string name in units.Keys.Where(n => !state.ContainsKey(n) && !configured.Contains(n)).ToList())
                {
                    units.Remove(name);
                    Notify(c => c.OnDestroyNotice(name));
                }
                foreach (KeyValuePair<string, Dictionary<string, string>> unit in state)
                {
                    if (!units.TryGetValue(unit.Key, out Dictionary<string, string> old))
                    {
                        Create(unit.Key, unit.Value);
                        continue;
                    }
                    string[] changes = unit.Value.Keys.Where(k => !old.ContainsKey(k) || old[k] != unit.Value[k]).ToArray();
                    if (changes.Length == 0) continue;
                    string[] oldValues = changes.Select(k => old.ContainsKey(k) ? old[k] : "").ToArray();
                    units[unit.Key] = unit.Value;
                    Notify(c => c.OnChangeNotice(unit.Key, changes, oldValues, changes.Select(k => unit.Value[k]).ToArray()));
                }
            }
        }
    }

    void Create(string name, Dictionary<string, string> elements)
    {
        units[name] = elements;
        Notify(c => c.OnCreateNotice(name));
        Notify(c => c.OnChangeNotice(name, elements.Keys.ToArray(), elements.Keys.Select(k => "").ToArray(), elements.Values.ToArray()));
    }

    // A subscriber whose channel has gone is dropped.
    void Notify(Action<ILowLevelServiceCallback> notice)
    {
        foreach (ILowLevelServiceCallback subscriber in subscribers.ToList())
        {
            try
            {
                notice(subscriber);
            }
            catch (Exception)
            {
                subscribers.Remove(subscriber);
            }
        }
    }

    public bool Common_Subscribe()
    {
        lock (sync) subscribers.Add(OperationContext.Current.GetCallbackChannel<ILowLevelServiceCallback>());
        return true;
    }

    public uint Common_Ping()
    {
        return 0;
    }

    // A null control unit asks for all of them; null elements ask for all elements.
    public void Common_GetAsync(string sControlUnit, string[] sElement, object oLink)
    {
        ILowLevelServiceCallback caller = OperationContext.Current.GetCallbackChannel<ILowLevelServiceCallback>();
        lock (sync)
        {
            List<string> names = units.Keys.Where(n => sControlUnit == null || n == sControlUnit).ToList();
            for (int i = 0; i < names.Count; i++)
            {
                Dictionary<string, string> elements = units[names[i]];
                string[] objects = sElement ?? elements.Keys.ToArray();
                caller.OnAsyncGetReply(names[i], objects, objects.Select(o => elements.TryGetValue(o, out string v) ? v : "").ToArray(), i + 1, names.Count, oLink);
            }
        }
    }

    public int Common_Config(string sHostAddress, string sTemplate, string[] sParameter)
    {
        lock (sync)
        {
            int number = units.Keys.Where(n => n.StartsWith("RR") && n.Skip(2).All(char.IsDigit)).Select(n => int.Parse(n.Substring(2))).DefaultIfEmpty(0).Max() + 1;
            configured.Add("RR" + number);
            Create("RR" + number, new Dictionary<string, string> { { "ip", sHostAddress }, { "template", sTemplate }, { "parameter", string.Join(",", sParameter) } });
        }
        return 0;
    }

    // Not called by NetworkManager.
    public int Common_Set(string sControlUnit, string sElement, string sValue) => throw new NotSupportedException();
    public string[] Common_Get(string sControlUnit, string[] sElement) => throw new NotSupportedException();
    public bool Common_GetAsyncWithFilter(string sControlUnit, string[] sElement, object oLink, string sCondition) => throw new NotSupportedException();
    public void Common_SetMarker(string sControlUnit, int nValue) => throw new NotSupportedException();
    public void Common_SetUserMessage(string sControlUnit, string sText) => throw new NotSupportedException();
    public bool Common_SubscribeFilter(string sCondition) => throw new NotSupportedException();
    public bool Common_Unsubscribe() => throw new NotSupportedException();

    static void Main(string[] args)
    {
        LowLevelService service = new LowLevelService(args[1]);
        ServiceHost host = new ServiceHost(service);
        host.AddServiceEndpoint(typeof(ILowLevelService), new NetTcpBinding(SecurityMode.None), $"net.tcp://127.0.0.1:{args[0]}/LowLevelService");
        host.Open();
        Console.WriteLine("ready");
        service.Watch();
    }
}
