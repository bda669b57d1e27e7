// Stand-in for Goldammer's MAI driver library and the MAI measurement card it drives.
// Written only from what src/PELNEVEL calls; the cards are simulated and listed by the
// environment variable MAI_DEVICES ("serial:AD:CT:DA" entries split by ';').
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Goldammer
{
    public enum DeviceType { Simulated }
    public enum OversamplingMode { OSR1 }
    public enum GainFactor { GF_1 }
    public enum IEPEMode { IEPE_OFF, IEPE_ON, IEPE_OFF_AC, IEPE_ON_AC }

    public static class MAI
    {
        private static readonly Dictionary<String, MAIDevice> plugged = new Dictionary<String, MAIDevice>();

        public static List<MAIDevice> GetDeviceList()
        {
            List<MAIDevice> list = new List<MAIDevice>();
            String entries = Environment.GetEnvironmentVariable("MAI_DEVICES") ?? String.Empty;
            foreach (String entry in entries.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                String[] parts = entry.Split(':');
                if (!plugged.TryGetValue(parts[0], out MAIDevice device))
                {
                    device = new MAIDevice(parts[0], Int32.Parse(parts[1]), Int32.Parse(parts[2]), Int32.Parse(parts[3]));
                    plugged[parts[0]] = device;
                }
                list.Add(device);
            }
            return list;
        }
    }

    public class MAIDeviceInfo
    {
        public String SerialNumber { get; set; }
        public int ADChannels { get; set; }
        public int CTChannels { get; set; }
        public int DAChannels { get; set; }
        public String CardSeller { get; set; }
        public String CustomerName { get; set; }
    }

    public class MAIDevice
    {
        public MAIDeviceInfo Info { get; }
        public DeviceType DeviceType { get; } = DeviceType.Simulated;
        public ADChannelList ADChannels { get; }
        public CTChannelList CTChannels { get; } = new CTChannelList();
        public OutputChannelList DAChannels { get; } = new OutputChannelList();
        public OutputChannelList PWMChannels { get; } = new OutputChannelList();

        public MAIDevice(String serialNumber, int adChannels, int ctChannels, int daChannels)
        {
            this.Info = new MAIDeviceInfo { SerialNumber = serialNumber, ADChannels = adChannels, CTChannels = ctChannels, DAChannels = daChannels };
            this.ADChannels = new ADChannelList(adChannels);
        }

        public void ClearAllChannelLists()
        {
            this.ADChannels.ClearMeasurementChannels();
        }

        public void SetStreamingMode(bool streaming)
        {
            // The simulated card hands its samples on only through ProcessDataBuffers, in either mode.
        }

        public void ConfigMeasure()
        {
            // The simulated card takes each setting when it is made; nothing is left to send.
        }
    }

    public class ADChannelList
    {
        private readonly List<ADChannel> channels = new List<ADChannel>();
        private readonly List<MeasurementChannel> measurementChannels = new List<MeasurementChannel>();
        private readonly Stopwatch clock = new Stopwatch();
        private Thread notificationThread;
        private double sampleRate = 48000;
        private UInt32 notificationLevel = 256;
        private UInt64 firstSample;

        public event EventHandler ProcessDataBuffers;
        public bool Running { get; private set; }

        public ADChannelList(int count)
        {
            for (int i = 0; i < count; i++)
            {
                this.channels.Add(new ADChannel(this));
            }
        }

        public ADChannel this[int index]
        {
            get { return this.channels[index]; }
        }

        public UInt32 MeasurementChannelsCount
        {
            get { return (UInt32)this.measurementChannels.Count; }
        }

        public MeasurementChannel GetMeasurementChannel(UInt32 index)
        {
            return this.measurementChannels[(int)index];
        }

        internal void AddMeasurementChannel(MeasurementChannel channel)
        {
            this.measurementChannels.Add(channel);
        }

        internal void ClearMeasurementChannels()
        {
            this.measurementChannels.Clear();
        }

        public double GetSampleRate()
        {
            return this.sampleRate;
        }

        public void SetSampleRate(double sampleRate)
        {
            this.sampleRate = sampleRate;
        }

        public void SetMeasurementBufferNotificationLevel(UInt32 level)
        {
            this.notificationLevel = level;
        }

        public UInt32 GetNumberOfValues()
        {
            return this.notificationLevel;
        }

        public void StartNotificationThread()
        {
            if (this.notificationThread != null) return;
            this.notificationThread = new Thread(this.Notify) { IsBackground = true };
            this.notificationThread.Start();
        }

        public void StartMeasurement()
        {
            this.firstSample = 0;
            this.clock.Restart();
            this.Running = true;
        }

        public void StopMeasurement()
        {
            this.Running = false;
        }

        // Raises ProcessDataBuffers each time one notification level of samples is due at the sample rate.
        private void Notify()
        {
            while (true)
            {
                if (this.Running && this.clock.Elapsed.TotalSeconds * this.sampleRate >= this.firstSample + this.notificationLevel)
                {
                    this.ProcessDataBuffers?.Invoke(this, EventArgs.Empty);
                    this.firstSample += this.notificationLevel;
                }
                else
                {
                    Thread.Sleep(1);
                }
            }
        }

        // The simulated input: a 1 kHz sine of amplitude 1.
        internal void Fill(double[] data, ref UInt32 count)
        {
            count = Math.Min(this.notificationLevel, (UInt32)data.Length);
            for (UInt32 i = 0; i < count; i++)
            {
                data[i] = Math.Sin(2 * Math.PI * 1000 * (this.firstSample + i) / this.sampleRate);
            }
        }
    }

    public class ADChannel
    {
        private readonly ADChannelList list;

        public bool AudioHighPassFilter { get; private set; }
        public IEPEMode IEPEMode { get; private set; }
        public bool IEPEOneVolt { get; private set; }

        internal ADChannel(ADChannelList list)
        {
            this.list = list;
        }

        public void CreateMeasurementChannel(OversamplingMode oversampling, GainFactor gain, bool enabled)
        {
            this.list.AddMeasurementChannel(new MeasurementChannel(this.list));
        }

        public void SetAudioHighPassFilter(bool on)
        {
            this.AudioHighPassFilter = on;
        }

        public void SetIEPEMode(IEPEMode mode, bool oneVolt)
        {
            this.IEPEMode = mode;
            this.IEPEOneVolt = oneVolt;
        }
    }

    public class MeasurementChannel
    {
        private readonly ADChannelList list;

        internal MeasurementChannel(ADChannelList list)
        {
            this.list = list;
        }

        public void ReadData(ref int[] raw, ref double[] data, ref UInt32 count, bool wait)
        {
            this.list.Fill(data, ref count);
        }
    }

    public class CTChannelList
    {
        public bool Running { get; private set; }

        public void StartMeasurement()
        {
            this.Running = true;
        }

        public void StopMeasurement()
        {
            this.Running = false;
        }
    }

    public class OutputChannelList
    {
        public bool Running { get; private set; }

        public void StartOutput()
        {
            this.Running = true;
        }

        public void StopOutput()
        {
            this.Running = false;
        }
    }
}
