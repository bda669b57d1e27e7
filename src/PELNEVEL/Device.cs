/*
 * A plain settings model for one card. DACDevice holds identity strings, channel counts, sample
 * rates and one settings object per AD, counter and analog-output channel, and each channel object
 * can own a ring buffer of samples. The rate enums carry the rate itself as their value, e.g.
 * ADC48 = 48000.
 */
using System;
using System.Collections.Generic;

namespace PELNEVEL
{
    public class DACDevice
    {
        // NotificationLevel
        private UInt32 NotificationLevel { get; set; } = 256;
        /// <summary>
        /// Values below 256 are ignored, so setting 100 leaves the level at 256 or at its last
        /// accepted value.
        /// </summary>
        public UInt32 ADUpdateCount
            {
            get { return NotificationLevel; }
            set { if(value >= 256) NotificationLevel = value; }
        }

        public String DeviceTyp { get; set; }
        public String CardSeller { get; set; }
        public String CustomerName { get; set; }
        public String CustomerNumber { get; set; }
        public String SerialNumber { get; set; }

        // ADC
        public List<ADCChannelC> ADChannels = new List<ADCChannelC>();
        public UInt32 BufferSize { get; set; } = 256000;
        public int ADChannelsCount { get; set; }
        public double ADCSampleRate { get; set; }
        /// <summary>
        /// Stores the enum's value and returns it as an int, e.g. ADC96 gives 96000.
        /// </summary>
        public int ADCSampleRateSet(ADCSR sr)
        {
            this.ADCSampleRate = (int)sr;
            return Convert.ToInt32(this.ADCSampleRate);
        }
        public int ADCSampleRateGet()
		{
            return Convert.ToInt32(this.ADCSampleRate);
		}

        // CT
        public List<CTChannelC> CTChannels = new List<CTChannelC>();
        private int CTSampleRate { get; } = 10000000;

		public int CTChannelsCount { get; set; }
        public int CTSampleRateGet()
        {
            return this.CTSampleRate;
        }

		// DAC
		public int DAChannelsCount { get; set; }
		public List<DACChannelC> DAChannels = new List<DACChannelC>();
        private double DACSampleRate { get; set; }
		public int DACSampleRateSet(DACSR sr)
		{
			this.DACSampleRate = (int)sr;
			return Convert.ToInt32(this.DACSampleRate);
		}

        // PWM
        public int PWMChannels { get; set; }

        // Enumerationen
		public enum ADCSR
		{
			ADC192 = 192000,
            ADC96= 96000,
            ADC48 = 48000,
            ADC32 = 32000,
            ADC16 = 16000,
            ADC8 = 8000
        }
		public enum DACSR
		{
			DAC48 = 48000,
			DAC96 = 96000,
			DAC192 = 192000
		}
		/// <summary>
		/// The values match IEPEOnOff as read in DACDeviceParameterSet: 0 IEPE_OFF, 2 IEPE_OFF_AC,
		/// 3 IEPE_ON_AC. Value 1, which selects IEPE_ON, has no member here.
		/// </summary>
		public enum IEPE
		{
            DC_IEPE_off = 0,
            AC_IEPE_off = 2,
			AC_IEPE_on = 3
		}

	}
	public class ADCChannelC
	{
		// AnalogChannel
		public Ringbuffer<double> Data;
		/// <summary>
		/// Sizes below 25600 keep the current buffer; if none was created yet, reading its size
		/// throws NullReferenceException. Returns the capacity now in effect.
		/// </summary>
		public uint SetRingbuffer(uint size)
		{
			if(size >= 25600)
				this.Data = new Ringbuffer<double>(size);
			return this.Data.Size();
        }
		public bool OnOff { get; set; } = true;
		public double UPV { get; set; } = 1.0;
		public bool Bipolar { get; set; } = true;
		public bool OneV { get; set; }
		public bool SingleEnded { get; } = true;
		/// <summary>
		/// The default 2 maps to IEPE_OFF_AC when the card is configured.
		/// </summary>
		public int IEPEOnOff { get; set; } = 2;
		public bool HighPass { get; set; }
	}

	public class DACChannelC
	{
		// DA_Channels
		public Ringbuffer<double> Data;
		/// <summary>
		/// Same rule as for AD channels, with a minimum size of 1024.
		/// </summary>
		public uint SetRingbuffer(uint size)
		{
			if (size >= 1024)
				this.Data = new Ringbuffer<double>(size);
			return this.Data.Size();
		}
		public bool OnOff { get; set; } = false;
    }

	public class CTChannelC
	{
        // CT Counter
		public Ringbuffer<double> Data;
        /// <summary>
        /// Same rule and minimum of 1024 as DACChannelC.
        /// </summary>
        public uint SetRingbuffer(uint size)
        {
            if (size >= 1024)
                this.Data = new Ringbuffer<double>(size);
            return this.Data.Size();
        }
		public bool OnOff { get; set; } = false;
    }
}
