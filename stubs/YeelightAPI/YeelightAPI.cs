// Stands in for the YeelightAPI package (smart bulbs on the local network): discovery (DeviceLocator),
// and a Device to connect to and to set power, colour, brightness and colour flows on. No network
// here: the bulbs are simulated on this machine (YeelightAPI.Simulation.SimulatedBulb), each keeping
// its state and printing it as "[bulb] ..." where a real one would light up.
using YeelightAPI.Simulation;

namespace YeelightAPI
{
    public static class DeviceLocator
    {
        /// <summary>Asks the network for bulbs: each one in reach answers, as a new Device.</summary>
        public static async Task<IEnumerable<Device>> DiscoverAsync()
        {
            await Task.Delay(300);
            return SimulatedBulb.All.Select(bulb => new Device(bulb)).ToList();
        }
    }

    /// <summary>A bulb found by discovery; commands fail (false) until Connect, and colour or brightness while it is off.</summary>
    public class Device
    {
        readonly SimulatedBulb bulb;

        internal Device(SimulatedBulb bulb)
        {
            this.bulb = bulb;
            Id = bulb.Id;
            Name = bulb.Name;
        }

        public string Id { get; }
        public string Name { get; set; }
        public bool IsConnected { get; private set; }

        public Task<bool> Connect() => Task.FromResult(IsConnected = true);

        public Task<bool> SetPower(bool state = true, int? smooth = null) => Send(false, () => bulb.SetPower(state));

        public Task<bool> SetRGBColor(int r, int g, int b, int? smooth = null) =>
            Send(true, () => Valid(r, 0, 255) && Valid(g, 0, 255) && Valid(b, 0, 255) && bulb.SetColor(r, g, b));

        public Task<bool> SetBrightness(int value, int? smooth = null) => Send(true, () => Valid(value, 1, 100) && bulb.SetBrightness(value));

        public Task<bool> StartColorFlow(ColorFlow flow) =>
            Send(true, () => flow.Count > 0 && flow.All(e => Valid(e.Brightness, 1, 100) && e.Duration >= 50) && bulb.StartFlow(flow));

        public Task<bool> StopColorFlow() => Send(true, () => bulb.StopFlow());

        Task<bool> Send(bool needsPower, Func<bool> command)
        {
            lock (bulb)
                return Task.FromResult(IsConnected && (!needsPower || bulb.Power) && command());
        }

        static bool Valid(int value, int min, int max) => value >= min && value <= max;
    }

    public enum ColorFlowEndAction
    {
        Restore,
        Keep,
        TurnOff
    }

    /// <summary>Steps played in turn, Repetition times (0: until stopped), then EndAction.</summary>
    public class ColorFlow : List<ColorFlowRGBExpression>
    {
        public ColorFlow(int repetition = 0, ColorFlowEndAction endAction = ColorFlowEndAction.Restore)
        {
            Repetition = repetition;
            EndAction = endAction;
        }

        public int Repetition { get; }
        public ColorFlowEndAction EndAction { get; }
    }

    public class ColorFlowRGBExpression
    {
        public ColorFlowRGBExpression(int r, int g, int b, int brightness, int duration)
        {
            R = r;
            G = g;
            B = b;
            Brightness = brightness;
            Duration = duration;
        }

        public int R { get; }
        public int G { get; }
        public int B { get; }
        public int Brightness { get; }
        public int Duration { get; }
    }
}

namespace YeelightAPI.Simulation
{
    /// <summary>A bulb in reach of this machine: its state, printed on each change.</summary>
    public class SimulatedBulb
    {
        public static IReadOnlyList<SimulatedBulb> All { get; } =
        [
            new SimulatedBulb("0x0000000000a1b201", "color"),
            new SimulatedBulb("0x0000000000a1b202", "color"),
            new SimulatedBulb("0x0000000000a1b203", "stripe"),
        ];

        SimulatedBulb(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public bool Power { get; private set; }
        /// <summary>"#RRGGBB".</summary>
        public string Color { get; private set; } = "#FFFFFF";
        public int Brightness { get; private set; } = 100;
        /// <summary>The flow playing, or null.</summary>
        public ColorFlow Flow { get; private set; }

        internal bool SetPower(bool on)
        {
            Power = on;
            Flow = null;
            Print();
            return true;
        }

        internal bool SetColor(int r, int g, int b)
        {
            Flow = null;
            Color = $"#{r:X2}{g:X2}{b:X2}";
            Print();
            return true;
        }

        internal bool SetBrightness(int value)
        {
            Flow = null;
            Brightness = value;
            Print();
            return true;
        }

        internal bool StartFlow(ColorFlow flow)
        {
            var before = (Color, Brightness);
            Flow = flow;
            Print();
            if (flow.Repetition > 0)
                _ = Task.Delay(flow.Sum(e => e.Duration) * flow.Repetition).ContinueWith(_ =>
                {
                    lock (this)
                    {
                        if (Flow != flow)
                            return;
                        Flow = null;
                        var last = flow[^1];
                        if (flow.EndAction == ColorFlowEndAction.TurnOff)
                            Power = false;
                        else
                            (Color, Brightness) = flow.EndAction == ColorFlowEndAction.Keep ? ($"#{last.R:X2}{last.G:X2}{last.B:X2}", last.Brightness) : before;
                        Print();
                    }
                });
            return true;
        }

        internal bool StopFlow()
        {
            Flow = null;
            Print();
            return true;
        }

        void Print()
        {
            string state = !Power ? "off" : Flow == null ? $"on {Color} {Brightness}%"
                : "flow " + (Flow.Repetition == 0 ? "until stopped" : "x" + Flow.Repetition + " then " + Flow.EndAction) + ": "
                  + string.Join(", ", Flow.Select(e => $"#{e.R:X2}{e.G:X2}{e.B:X2} {e.Brightness}% {e.Duration}ms"));
            Console.WriteLine($"[bulb] {Id} {state}");
        }
    }
}
