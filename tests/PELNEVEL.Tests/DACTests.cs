/*
 * Checks the DAC wrapper against the simulated MAI cards, and the buffer rules of its channel
 * classes. Each DACTests case describes its cards in MAI_DEVICES through Plug, then selects,
 * configures or runs one. It reads the card's state back through MAI.GetDeviceList, which caches
 * one MAIDevice per serial, so those objects carry the settings the DAC made. Each case uses its
 * own serial prefix, because a cached card keeps its channel counts for the rest of the process.
 * RulesTests needs no cards and checks Ringbuffer wrapping and reset, the lowest notification
 * level and ringbuffer sizes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Goldammer;
using Xunit;

namespace PELNEVEL.Tests
{
    // MAI_DEVICES is one setting for the process: the tests that set it stay in this one class, so they never run in parallel.
    public class DACTests
    {
        /// <summary>
        /// Sets the card list for the process and has the new DAC read it once before the test
        /// selects a card.
        /// </summary>
        private static DAC Plug(String devices)
        {
            Environment.SetEnvironmentVariable("MAI_DEVICES", devices);
            DAC dac = new DAC();
            dac.GetDeviceInfos();
            return dac;
        }

        [Fact]
        public void GetDeviceInfos_ListsThePluggedCards()
        {
            var cards = Plug("T1-1:4:2:2;T1-2:8:1:0").GetDeviceInfos();

            Assert.Equal(new[] { "T1-1", "T1-2" }, cards.Select(c => c.SerialNumber));
            // Counts are flattened per card in AD, CT, DA order: T1-1 gives 4, 2, 2 and T1-2 gives
            // 8, 1, 0.
            Assert.Equal(new[] { 4, 2, 2, 8, 1, 0 }, cards.SelectMany(c => new[] { c.ADChannelsCount, c.CTChannelsCount, c.DAChannelsCount }));
            // An empty list yields no cards, because the simulator drops empty entries when
            // splitting on ';'.
            Assert.Empty(Plug("").GetDeviceInfos());
        }

        [Fact]
        public void ADCSelect_GivesTheCardsChannelsAndSampleRate()
        {
            DACDevice device = Plug("T2-0:1:0:0;T2-1:2:1:3").ADCSelect("T2-1");

            Assert.Equal("T2-1", device.SerialNumber);
            Assert.Equal(new[] { 2, 1, 3 }, new[] { device.ADChannels.Count, device.CTChannels.Count, device.DAChannels.Count });
            // Index 1 is T2-1, the second entry; the selected device must report the same sample
            // rate the card holds.
            Assert.Equal(MAI.GetDeviceList()[1].ADChannels.GetSampleRate(), device.ADCSampleRate);
        }

        [Fact]
        public void DACDeviceParameterSet_SetsSampleRateAndIEPEModesOnTheCard()
        {
            DAC dac = Plug("T3-1:4:0:0");
            DACDevice device = dac.ADCSelect("T3-1");
            device.ADCSampleRateSet(DACDevice.ADCSR.ADC96);
            for (int i = 0; i < 4; i++)
            {
                // IEPEOnOff values 0 to 3 map to the IEPEMode members in declaration order, so
                // channel 2 must end up IEPE_OFF_AC.
                device.ADChannels[i].IEPEOnOff = i;
            }

            Assert.True(dac.DACDeviceParameterSet());
            // A fresh ADCSelect after the parameter set reads ADC96 back as 96000 Hz.
            Assert.Equal(96000, dac.ADCSelect("T3-1").ADCSampleRate);
            var card = MAI.GetDeviceList()[0].ADChannels;
            Assert.Equal(new[] { IEPEMode.IEPE_OFF, IEPEMode.IEPE_ON, IEPEMode.IEPE_OFF_AC, IEPEMode.IEPE_ON_AC }, Enumerable.Range(0, 4).Select(i => card[i].IEPEMode));
        }

        [Fact]
        public void ADCStartStop_FillsEveryChannelsRingbuffer()
        {
            DAC dac = Plug("T4-1:2:0:0");
            DACDevice device = dac.ADCSelect("T4-1");
            device.ADChannels.ForEach(c => c.SetRingbuffer(device.BufferSize));
            Assert.True(dac.DACDeviceParameterSet());

            Assert.True(dac.ADCStartStop());
            Stopwatch waited = Stopwatch.StartNew();
            // Polls until every channel's head pointer has left 0, meaning at least one block was
            // written. The 10 s cap keeps a start that never delivers data from hanging the run.
            while (device.ADChannels.Any(c => c.Data.HeadPointer() == 0) && waited.Elapsed.TotalSeconds < 10)
            {
                System.Threading.Thread.Sleep(10);
            }
            // The second call stops acquisition and returns false.
            Assert.False(dac.ADCStartStop());

            Assert.All(device.ADChannels, c => Assert.NotEqual(0u, c.Data.HeadPointer()));
        }

        [Fact]
        public void CTDAAndPWMStartStop_StartThenStopTheCardsOutputs()
        {
            DAC dac = Plug("T5-1:1:1:1");
            dac.ADCSelect("T5-1");
            MAIDevice card = MAI.GetDeviceList()[0];

            Assert.True(dac.CTStartStop());
            Assert.True(dac.DAStartStop());
            Assert.True(dac.PWMStartStop());
            // The DAC's start calls must show up as Running on the cached card object itself.
            Assert.True(card.CTChannels.Running && card.DAChannels.Running && card.PWMChannels.Running);
            Assert.False(dac.CTStartStop());
            Assert.False(dac.DAStartStop());
            Assert.False(dac.PWMStartStop());
            Assert.False(card.CTChannels.Running || card.DAChannels.Running || card.PWMChannels.Running);
        }

        [Fact]
        public void UnknownSerialNumber_LeavesNoCardSelected()
        {
            DAC dac = Plug("T6-1:1:0:0");
            // An unknown serial selects nothing, so the parameter set and the AD start below must
            // both report false.
            dac.ADCSelect("T6-9");

            Assert.False(dac.DACDeviceParameterSet());
            Assert.False(dac.ADCStartStop());
        }
    }

    public class RulesTests
    {
        [Theory]
        [InlineData(300)]
        [InlineData(256)]
        public void Ringbuffer_FullAfterWrapping_KeepsTailBehindHead(int length)
        {
            Ringbuffer<double> buffer = new Ringbuffer<double>(25600);
            // 110 blocks overfill the 25600-slot buffer either way: 110 × 300 = 33000 and 110 ×
            // 256 = 28160.
            for (int i = 0; i < 110; i++)
            {
                buffer.Enqueue(new double[length]);
            }

            // When full, the tail sits one slot past the head, so only 25599 values count as
            // available.
            Assert.Equal(buffer.HeadPointer() + 1, buffer.TailPointer());
            Assert.Equal(25599u, buffer.DataAvailability());
        }

        [Fact]
        public void Ringbuffer_EnqueueAndReset()
        {
            Ringbuffer<double> buffer = new Ringbuffer<double>(10);
            Assert.Equal(0u, buffer.Enqueue(new double[0]));
            // A block longer than the whole capacity of 10 is refused with an exception.
            Assert.Throws<InvalidOperationException>(() => buffer.Enqueue(new double[11]));

            buffer.Enqueue(new double[] { 1, 2, 3, 4, 5, 6 });
            // The second block wraps: 7 to 10 fill slots 6 to 9 and 11, 12 overwrite slots 0 and
            // 1. The returned 2 matches the new head, (6 + 6) mod 10.
            Assert.Equal(2u, buffer.Enqueue(new double[] { 7, 8, 9, 10, 11, 12 }));
            Assert.Equal(new double[] { 11, 12, 3, 4, 5, 6, 7, 8, 9, 10 }, buffer._buffer);
            // The head moves from 2 by 7 to 9, and after the full-length block by 10 back to 9.
            // The tail stays at 0, one past the head.
            Assert.Equal(9u, buffer.Enqueue(new double[7]));
            Assert.Equal(0u, buffer.TailPointer());
            Assert.Equal(9u, buffer.Enqueue(new double[10]));
            Assert.Equal(0u, buffer.TailPointer());

            Assert.True(buffer.RingbufferReset());
            // Reset must zero head, tail and availability and clear every slot.
            Assert.Equal(new uint[] { 0, 0, 0 }, new[] { buffer.HeadPointer(), buffer.TailPointer(), buffer.DataAvailability() });
            Assert.All(buffer._buffer, v => Assert.Equal(0, v));
        }

        [Fact]
        public void DACDevice_KeepsNotificationLevelsBelow256Out()
        {
            DACDevice device = new DACDevice();
            // A level below 256 is raised to 256, while 512 is kept unchanged.
            device.ADUpdateCount = 255;
            Assert.Equal(256u, device.ADUpdateCount);
            device.ADUpdateCount = 512;
            Assert.Equal(512u, device.ADUpdateCount);
        }

        [Fact]
        public void SetRingbuffer_TakesOnlySizesFromTheChannelsMinimum()
        {
            ADCChannelC ad = new ADCChannelC();
            Assert.Equal(25600u, ad.SetRingbuffer(25600));
            // An AD channel raises a request below 25600 to 25600. DA and CT channels accept 1024
            // as asked.
            Assert.Equal(25600u, ad.SetRingbuffer(25599));
            Assert.Equal(1024u, new DACChannelC().SetRingbuffer(1024));
            Assert.Equal(1024u, new CTChannelC().SetRingbuffer(1024));
        }
    }
}
