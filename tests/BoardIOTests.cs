/*
 * These tests drive the board's input and output classes: analog output, CAN, the parallel port,
 * the real-time clock, signal capture and the signal generator. Each is used through its public
 * API and checked against what the matching Firmware class recorded for that pin or channel.
 * Several tests check that Dispose, or finalization by the collector, releases the pin so that its
 * firmware record becomes null or empty. The CAN tests open both channels with the same timing
 * value. A message posted on channel 1 reaches channel 2 before PostMessages returns, which lets
 * Cross read the result at once.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.SPOT.Hardware;
using RENVABEX.Hardware.G400;
using RENVABEX.Premium.Hardware;
using Xunit;
using AnalogOutSide = Firmware.RENVABEX_Premium_Hardware_AnalogOut;
using CanBus = Firmware.RENVABEX_Premium_Hardware_CAN;
using ParallelSide = Firmware.RENVABEX_Premium_Hardware_ParallelPort;
using ClockSide = Firmware.RENVABEX_Premium_Hardware_RealTimeClock;
using CaptureSide = Firmware.RENVABEX_Premium_Hardware_SignalCapture;
using GeneratorSide = Firmware.RENVABEX_Premium_Hardware_SignalGenerator;

namespace RENVABEX.Tests
{
    public class BoardIOTests
    {
        [Fact]
        public void AnalogOutPutsOutTheScaledLevelAndTheSamples()
        {
            using (AnalogOut aout = new AnalogOut(AnalogOut.Pin.Aout0))
            {
                aout.SetLinearScale(0, 3300);
                aout.Set(1650);
                // On the 0 to 3300 scale, 1650 is the midpoint and must give level 511.
                Assert.Equal(511, AnalogOutSide.Read(AnalogOut.Pin.Aout0).Level);
                // Changing the scale changes how later Set values map to levels; here the top of
                // the new scale must reach MaxLevel.
                aout.SetLinearScale(-100, 100);
                aout.Set(100);
                Assert.Equal(AnalogOutSide.MaxLevel, AnalogOutSide.Read(AnalogOut.Pin.Aout0).Level);

                // An offset of 1 and count of 3 send 10, 20 and 30; the first and last bytes are
                // not sent.
                aout.Set(new byte[] { 0, 10, 20, 30, 40 }, 1, 3, 8000);
                Assert.Equal(new byte[] { 10, 20, 30 }, AnalogOutSide.Read(AnalogOut.Pin.Aout0).Samples);
                Assert.Equal(8000, AnalogOutSide.Read(AnalogOut.Pin.Aout0).SampleRate);
            }
            // After Dispose the pin has no record at all.
            Assert.Null(AnalogOutSide.Read(AnalogOut.Pin.Aout0));
        }

        /// <summary>
        /// NoInlining keeps the two objects' only references inside this method's frame. Once it
        /// returns, nothing in the test holds them and the collector can finalize them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OpenAndDrop()
        {
            new AnalogOut(AnalogOut.Pin.Aout0).Set(5);
            new SignalGenerator(Pin.PA21, true, 4).Set(false);
        }

        [Fact]
        public void DroppedOutputsReleaseTheirPinsWhenCollected()
        {
            OpenAndDrop();
            Assert.NotNull(AnalogOutSide.Read(AnalogOut.Pin.Aout0));
            Assert.NotNull(GeneratorSide.Output(Pin.PA21));
            // Collecting and then waiting for pending finalizers runs the finalizers before the
            // checks, which shows the pins are freed by finalization alone, without Dispose.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Null(AnalogOutSide.Read(AnalogOut.Pin.Aout0));
            Assert.Null(GeneratorSide.Output(Pin.PA21));
        }

        private static CAN.Message Message(uint id, bool eid, bool rtr, params byte[] data)
        {
            // A remote frame gets a DLC of 2 whatever data is passed; any other frame's DLC is the
            // number of data bytes.
            CAN.Message message = new CAN.Message { ArbID = id, IsEID = eid, IsRTR = rtr, DLC = rtr ? 2 : data.Length };
            // Data is copied from index 0, and the rest of Data stays zero, as the first CAN test
            // checks.
            data.CopyTo(message.Data, 0);
            return message;
        }

        /// <summary>Posts one message per ID from sender and returns the IDs that reach receiver.</summary>
        private static List<uint> Cross(CAN sender, CAN receiver, params uint[] ids)
        {
            CAN.Message[] messages = new CAN.Message[ids.Length];
            // Each message is a standard, non-remote frame with one data byte; only the ID varies.
            for (int i = 0; i < ids.Length; i++) messages[i] = Message(ids[i], false, false, 1);
            sender.PostMessages(messages, 0, messages.Length);
            CAN.Message[] received = new CAN.Message[ids.Length];
            List<uint> arrived = new List<uint>();
            // The receive buffer is as long as the ID list, and only the count that GetMessages
            // returns is read, so the IDs come back in arrival order.
            int count = receiver.GetMessages(received, 0, received.Length);
            for (int i = 0; i < count; i++) arrived.Add(received[i].ArbID);
            return arrived;
        }

        [Fact]
        public void CanMessageCrossesFromChannel1ToChannel2AndRaisesTheDataEvent()
        {
            using (CAN channel1 = new CAN(CAN.Channel.Channel_1, 0x1C0007))
            using (CAN channel2 = new CAN(CAN.Channel.Channel_2, 0x1C0007))
            {
                CAN.Message[] received = new CAN.Message[3];
                int count = 0;
                // The handler drains messages into received at offset count, so once both have
                // arrived the channel's own queue is empty.
                channel2.DataReceivedEvent += (sender, args) => count += sender.GetMessages(received, count, 3 - count);

                CAN.Message[] sent = { Message(0x123, false, false, 1, 2, 3), Message(0x1ABCDEF, true, true) };
                Assert.Equal(2, channel1.PostMessages(sent, 0, 2));

                // This is true here because channel 2 is open. With channel 2 disposed it stays
                // false, as the disposed-channel test shows.
                Assert.True(channel1.PostedMessagesSent);
                Assert.Equal(2, count);
                Assert.Equal(0, channel2.ReceivedMessagesCount);
                Assert.Equal(0x123u, received[0].ArbID);
                Assert.Equal(3, received[0].DLC);
                Assert.False(received[0].IsEID || received[0].IsRTR);
                Assert.Equal(new byte[] { 1, 2, 3, 0, 0, 0, 0, 0 }, received[0].Data);
                Assert.Equal(0x1ABCDEFu, received[1].ArbID);
                Assert.Equal(2, received[1].DLC);
                Assert.True(received[1].IsEID && received[1].IsRTR);
            }
        }

        [Fact]
        public void CanFiltersLetOnlyAcceptedIdsThrough()
        {
            using (CAN channel1 = new CAN(CAN.Channel.Channel_1, 0x1C0007))
            using (CAN channel2 = new CAN(CAN.Channel.Channel_2, 0x1C0007))
            {
                channel2.SetExplicitFilters(new uint[] { 0x100 });
                channel2.SetGroupFilters(new uint[] { 0x200, 0x400 }, new uint[] { 0x2FF, 0x40F });
                // 0x100 matches the explicit filter, 0x2FF the top of the 0x200–0x2FF group and
                // 0x400 the bottom of the 0x400–0x40F group. 0x101, 0x300 and 0x410 match none, so
                // group bounds are inclusive at both ends.
                Assert.Equal(new uint[] { 0x100, 0x2FF, 0x400 }, Cross(channel1, channel2, 0x100, 0x101, 0x2FF, 0x300, 0x400, 0x410));

                channel2.DisableExplicitFilters();
                // With only the group filters left, 0x100 is now dropped and 0x200 passes at its
                // group's lower bound.
                Assert.Equal(new uint[] { 0x200 }, Cross(channel1, channel2, 0x100, 0x200));

                channel2.DisableGroupFilters();
                // With no filter enabled, every ID passes.
                Assert.Equal(new uint[] { 0x100, 0x300 }, Cross(channel1, channel2, 0x100, 0x300));
            }
        }

        [Fact]
        public void CanBusErrorsRaiseTheErrorEvent()
        {
            using (CAN channel1 = new CAN(CAN.Channel.Channel_1, 0x1C0007))
            using (CAN channel2 = new CAN(CAN.Channel.Channel_2, 0x1C0007, 1))
            {
                List<string> errors = new List<string>();
                channel1.ErrorReceivedEvent += (sender, args) => errors.Add("1:" + args.Error);
                channel2.ErrorReceivedEvent += (sender, args) => errors.Add("2:" + args.Error);

                // The counts add up to a receive count of 3 and a transmit count of 120. That
                // transmit count stays below 128, the CAN error-passive threshold, so no event is
                // raised.
                CanBus.ErrorFrames(CAN.Channel.Channel_1, 3, 120);
                Assert.Empty(errors);
                CanBus.ErrorFrames(CAN.Channel.Channel_1, 0, 8);
                // Adding 8 brings the transmit count to 128, which is error-passive. Adding 136
                // more brings it to 264, above 255, which is bus-off. That gives the totals of 3
                // and 264 checked below.
                CanBus.ErrorFrames(CAN.Channel.Channel_1, 0, 136);
                Assert.Equal(new[] { "1:ErrorPassive", "1:BusOff" }, errors);
                Assert.Equal(3, channel1.ReceiveErrorCount);
                Assert.Equal(264, channel1.TransmitErrorCount);

                // Reset clears the transmit error count, and channel 1 posts again below.
                channel1.Reset();
                Assert.Equal(0, channel1.TransmitErrorCount);
                errors.Clear();
                Cross(channel1, channel2, 0x10, 0x11);
                // Only one event is raised, on channel 2; channel 1 reports nothing.
                Assert.Equal(new[] { "2:Overrun" }, errors);
            }
        }

        [Fact]
        public void DisposedCanChannelReceivesNothing()
        {
            using (CAN channel1 = new CAN(CAN.Channel.Channel_1, 0x1C0007))
            {
                CAN channel2 = new CAN(CAN.Channel.Channel_2, 0x1C0007);
                int events = 0;
                channel2.DataReceivedEvent += (sender, args) => events++;
                channel2.Dispose();

                channel1.PostMessages(new[] { Message(0x55, false, false, 9) }, 0, 1);
                // The disposed channel raises no event, and the post stays unsent on channel 1.
                Assert.Equal(0, events);
                Assert.False(channel1.PostedMessagesSent);

                channel1.Reset();
                // After Reset, PostedMessagesSent reads true again.
                Assert.True(channel1.PostedMessagesSent);
                using (CAN reopened = new CAN(CAN.Channel.Channel_2, 0x1C0007))
                {
                    // The message posted while channel 2 was closed is not waiting for a new
                    // object on that channel.
                    Assert.Equal(0, reopened.ReceivedMessagesCount);
                }

                // Disposing an older object on a channel leaves the newer one that holds it.
                CAN older = new CAN(CAN.Channel.Channel_2, 0x1C0007);
                using (CAN newer = new CAN(CAN.Channel.Channel_2, 0x1C0007))
                {
                    newer.DataReceivedEvent += (sender, args) => events += sender.GetMessages(new CAN.Message[1], 0, 1);
                    older.Dispose();
                    channel1.PostMessages(new[] { Message(0x56, false, false, 8) }, 0, 1);
                    // The count rises from 0 to 1 through the newer object's handler alone; the
                    // handler on the disposed channel never fired.
                    Assert.Equal(1, events);
                }
            }
        }

        private static readonly Cpu.Pin[] DataPins = { Pin.PA0, Pin.PA1, Pin.PA2, Pin.PA3, Pin.PA4, Pin.PA5, Pin.PA6, Pin.PA7 };

        [Fact]
        public void ParallelPortPutsTheBytesOnTheDataPins()
        {
            ParallelPort port = new ParallelPort(DataPins, Pin.PA8);
            // An offset of 1 and count of 2 latch 0xA5 and 0x3C; the 0xFF bytes at each end are
            // not written.
            port.Write(new byte[] { 0xFF, 0xA5, 0x3C, 0xFF }, 1, 2);
            Assert.Equal(new byte[] { 0xA5, 0x3C }, ParallelSide.Latched(DataPins, Pin.PA8));

            port.Dispose();
            // After Dispose, Write throws ObjectDisposedException and the latched record for these
            // pins is empty.
            Assert.Throws<ObjectDisposedException>(() => port.Write(new byte[] { 1 }, 0, 1));
            Assert.Empty(ParallelSide.Latched(DataPins, Pin.PA8));
        }

        [Fact]
        public void ParallelPortNeedsEightDataPinsAndAWritePin()
        {
            // A seven-pin data array is rejected, and so is GPIO_NONE as the write pin.
            Assert.Throws<ArgumentException>(() => new ParallelPort(new Cpu.Pin[7], Pin.PA8));
            Assert.Throws<ArgumentException>(() => new ParallelPort(DataPins, Pin.GPIO_NONE));
        }

        [Fact]
        public void RealTimeClockRunsOnFromTheTimeSetAndKeepsTheAlarm()
        {
            // The time is set 100 ms before the end of a leap-year February, so the 200 ms sleep
            // carries the clock into March. The 10 s upper bound tolerates a slow thread wake.
            DateTime set = new DateTime(2024, 2, 29, 23, 59, 59, 900);
            RealTimeClock.SetTime(set);
            Thread.Sleep(200);
            DateTime now = RealTimeClock.GetTime();
            Assert.InRange(now, set.AddMilliseconds(200), set.AddSeconds(10));
            Assert.Equal(3, now.Month);

            DateTime alarm = new DateTime(2024, 3, 1, 6, 30, 0);
            RealTimeClock.SetAlarm(alarm);
            Assert.Equal(alarm, ClockSide.Alarm);
#pragma warning disable 618
            // IsTimeValid is obsolete, hence the suppressed warning 618, and it reads false even
            // after SetTime.
            Assert.False(RealTimeClock.IsTimeValid);
#pragma warning restore 618
        }

        [Fact]
        public void SignalCaptureReadsTheEdgeTimingsOfTheSignalOnThePin()
        {
            SignalCapture capture = new SignalCapture(Pin.PA10, Port.ResistorMode.Disabled);
            uint[] buffer = new uint[5];
            bool initialState;

            CaptureSide.PutSignal(Pin.PA10, true, 100, 200, 300);
            // Offset 1 and count 4 ask for four timings, but only three are on the pin, so Read
            // returns 3 and buffer[0] and buffer[4] keep their zeros.
            Assert.Equal(3, capture.Read(out initialState, buffer, 1, 4, 1000));
            Assert.True(initialState);
            Assert.Equal(new uint[] { 0, 100, 200, 300, 0 }, buffer);

            CaptureSide.PutSignal(Pin.PA10, true, 10, 20, 30, 40);
            // Asking to start from a low level skips the first 10, which the pin spends high, so
            // the two timings read are 20 and 30.
            Assert.Equal(2, capture.Read(false, buffer, 0, 2, 1000));
            Assert.Equal(new uint[] { 20, 30 }, new[] { buffer[0], buffer[1] });

            // With a 10 timeout and no new signal put on the pin, Read returns no timings and
            // reports the level as true.
            Assert.Equal(0, capture.Read(out initialState, buffer, 0, 5, 10));
            Assert.True(initialState);

            capture.Dispose();
            Assert.Throws<ObjectDisposedException>(() => capture.Read(out initialState, buffer, 0, 5, 10));
        }

        [Fact]
        public void SignalGeneratorPutsOutTheWaveformsSetOnIt()
        {
            using (SignalGenerator generator = new SignalGenerator(Pin.PA20, true, 4))
            {
                Assert.True(GeneratorSide.Output(Pin.PA20).InitialLevel);
                generator.Set(false);
                // Set(false) sets a steady low level and leaves the generator inactive.
                Assert.False(GeneratorSide.Output(Pin.PA20).InitialLevel);
                Assert.False(generator.IsActive);

                // An offset of 1 and count of 2 take 500 and 1500, skipping the 7; repeating keeps
                // the generator active.
                generator.Set(true, new uint[] { 7, 500, 1500 }, 1, 2, true);
                Assert.True(generator.IsActive);
                GeneratorSide.Waveform output = GeneratorSide.Output(Pin.PA20);
                Assert.Equal(new uint[] { 500, 1500 }, output.Timings_us);
                Assert.True(output.InitialLevel && output.Repeating);

                generator.Set(false, new uint[] { 100 }, 0, 1, false);
                // A single non-repeating 100 µs period is over well within the 20 ms sleep, after
                // which IsActive is false.
                Thread.Sleep(20);
                Assert.False(generator.IsActive);

                generator.SetBlocking(false, new uint[] { 100, 200 }, 0, 2, 50, false);
                // SetBlocking returns only once the output ends, so IsActive is already false, and
                // the 50 µs hold of the last level is recorded.
                Assert.False(generator.IsActive);
                output = GeneratorSide.Output(Pin.PA20);
                Assert.Equal(new uint[] { 100, 200 }, output.Timings_us);
                Assert.Equal(50u, output.LastBitHold_us);

                generator.SetBlocking(true, new uint[] { 26, 26, 13 }, 0, 3, 0, true, 38000);
                // The extra argument sets a 38000 Hz carrier under the given timings.
                Assert.Equal(38000u, GeneratorSide.Output(Pin.PA20).CarrierFrequency_hz);
                Assert.Equal(new uint[] { 26, 26, 13 }, GeneratorSide.Output(Pin.PA20).Timings_us);
            }
            // Disposing the generator removes the pin's record.
            Assert.Null(GeneratorSide.Output(Pin.PA20));
        }
    }
}
