using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Devices;
using SOLNOTEC.Stubs;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// SOLNOTECOmniLogic linked to the controller stand-in, with its sample files, on 127.0.0.1.
    /// </summary>
    public class SOLNOTECOmniLogicLinkTests
    {
        /// <summary>
        /// Auto-reset, so each successful WaitOne consumes one signal and the next wait needs a
        /// fresh onUpdate.
        /// </summary>
        private readonly AutoResetEvent updated = new AutoResetEvent(false);              // set by onUpdate

        private static SOLNOTECControllerStandIn standIn(int port = 0)
        {
            var controller = new SOLNOTECControllerStandIn(port, Path.Combine(AppContext.BaseDirectory, "config.xml"),
                Path.Combine(AppContext.BaseDirectory, "telemetry.xml"));
            controller.Start();
            return controller;
        }

        /// <summary>
        /// Link returning true is not enough: the test then blocks on onAdd, for up to 30 seconds,
        /// before any caller reads the tree.
        /// </summary>
        private SOLNOTECOmniLogic link(SOLNOTECControllerStandIn controller)              // linked, with the tree added
        {
            var added = new ManualResetEventSlim();
            var omni = new SOLNOTECOmniLogic { onAdd = _ => added.Set(), onUpdate = _ => updated.Set() };

            Assert.True(omni.Link("127.0.0.1", controller.Port));
            Assert.True(added.Wait(TimeSpan.FromSeconds(30)));
            return omni;
        }

        /// <summary>
        /// Flattens one level of controller parts and one level of parts per pool, so a part nested
        /// any deeper is not found by value.
        /// </summary>
        private static SOLNOTECBaseDevice[] devices(SOLNOTECOmniLogic omni)               // controller, its parts, pools and their parts
        {
            var ctrl = omni.Controller.Capabilities.poolController;
            return new SOLNOTECBaseDevice[] { omni.Controller }.Concat(ctrl.parts).Concat(ctrl.pools)
                .Concat(ctrl.pools.SelectMany(p => p.Capabilities.pool.parts)).ToArray();
        }

        /// <summary>
        /// Single throws if the part ID or the value name is missing or repeated, so a bad lookup
        /// fails as an exception rather than as a false assertion.
        /// </summary>
        private static SOLNOTECPoolPartValue value(SOLNOTECOmniLogic omni, string part, string name) =>
            devices(omni).Single(d => d.ID == part).Capabilities.poolPart.values.Single(v => v.name == name);

        [Fact]
        public void Link_addsTheTreeOfTheConfigurationWithTheTelemetryReadings()
        {
            using var controller = standIn();
            var omni = link(controller);

            var ctrl = omni.Controller.Capabilities.poolController;
            Assert.Equal("Backyard", omni.Controller.Name);
            Assert.Equal("1.0.0", omni.Controller.FirmwareVersion);
            Assert.Equal(new[] { "airtemp0", "light11", "relay12" }, ctrl.parts.Select(p => p.ID));
            var pool = Assert.Single(ctrl.pools);
            Assert.Equal(SOLNOTECPoolType.Pool, pool.Capabilities.pool.type);
            Assert.Equal(new[] { "filter2", "heater3", "light6", "relay7", "relay8", "pump9", "sensor10", "pooltemp1" },
                pool.Capabilities.pool.parts.Select(p => p.ID));

            Assert.Equal(81.5, value(omni, "pooltemp1", "waterTemp").number);
            Assert.Equal(75, value(omni, "airtemp0", "temperature").number);
            Assert.Equal(new[] { "Off", "Heat", "Solar", "Heat and Solar" }, value(omni, "heater3", "heater-mode").available);
            Assert.Equal("Heat", value(omni, "heater3", "heater-mode").text);
            Assert.Equal("On", value(omni, "heater3", "heater-state").text);
            Assert.Equal("Show 13", value(omni, "light6", "show").text);
            Assert.True(value(omni, "relay8", "feature-on-off").isOn);                    // the valve, read as a ValveActuator
            Assert.Equal(20, value(omni, "filter2", "speed").range.min);
            omni.Dispose();
        }

        [Fact]
        public void setters_sendTheCommandAndTheReadBackUpdatesTheTree()
        {
            using var controller = standIn();
            var omni = link(controller);

            // Runs the setter, waits up to 20 seconds for an onUpdate, then checks the value read
            // back; for example, onSetNumber(75) on the filter speed passes only once the tree
            // shows 75.
            void set(Action setter, Func<bool> done)
            {
                setter();
                Assert.True(updated.WaitOne(TimeSpan.FromSeconds(20)));
                Assert.True(done());
            }

            var power = value(omni, "filter2", "feature-on-off");
            set(() => power.onSetOn(true), () => power.isOn);
            var speed = value(omni, "filter2", "speed");
            set(() => speed.onSetNumber(75), () => speed.number == 75);
            var setpoint = value(omni, "heater3", "setpoint");
            set(() => setpoint.onSetNumber(90), () => setpoint.number == 90);
            var mode = value(omni, "heater3", "heater-mode");
            set(() => mode.onSetText("Heat and Solar"), () => mode.text == "Heat and Solar");
            var show = value(omni, "light6", "show");
            set(() => show.onSetText("Show 14"), () => show.text == "Show 14");
            omni.Dispose();
        }

        [Fact]
        public void threeFailedExchanges_markTheTreeUnavailable_untilTheControllerAnswersAgain()
        {
            // No using here, since the controller is disposed mid-test to cut the link off.
            var controller = standIn();
            var port = controller.Port;
            var omni = link(controller);

            controller.Dispose();
            for (var i = 0; i < 3; i++)
                omni.Query();

            // The long wait leaves room for each failed exchange to time out.
            Assert.True(updated.WaitOne(TimeSpan.FromSeconds(150)));
            Assert.False(omni.isOnline);
            Assert.All(devices(omni), d => Assert.False(d.isAvailable));

            using var again = standIn(port);
            omni.Query();

            Assert.True(updated.WaitOne(TimeSpan.FromSeconds(60)));
            Assert.True(omni.isOnline);
            Assert.All(devices(omni), d => Assert.True(d.isAvailable));
            omni.Dispose();
        }

        [Fact]
        public void Dispose_sendsNothingMoreAndKeepsTheTree()
        {
            using var controller = standIn();
            var omni = link(controller);
            var parts = devices(omni).Length;

            omni.Dispose();
            // The handled count taken after Dispose must not move when a query and a setter
            // follow; the two-second sleep gives any stray send time to arrive.
            var handled = controller.handled;
            omni.Query();
            value(omni, "filter2", "feature-on-off").onSetOn(true);
            Thread.Sleep(2000);

            Assert.Equal(handled, controller.handled);
            Assert.Equal(parts, devices(omni).Length);
            Assert.False(omni.isLinked);
        }
    }
}
