namespace Autodesk.AEC.Interop.DACHBase.Tests
{
    using System;
    using System.Collections.Generic;
    using Autodesk.AutoCAD.Interop.Common;
    using Xunit;

    public class EventTests
    {
        private readonly AcadObjectStandIn host = new AcadObjectStandIn();
        private readonly List<AcadObject> heard = new List<AcadObject>();
        private readonly IAcadObjectEvents_Event events;

        public EventTests()
        {
            this.events = this.host.Events<IAcadObjectEvents_Event>();
        }

        [Fact]
        public void SubscribedHandlerHearsEachModificationWithTheObject()
        {
            this.events.Modified += this.Hear;
            Assert.Equal(1, this.host.Connections);
            this.host.Modify();
            this.host.Modify();
            Assert.Equal(new AcadObject[] { this.host, this.host }, this.heard);
        }

        [Fact]
        public void RemovalUnadvisesTheFirstEqualSinkOnly()
        {
            int otherHeard = 0;
            IAcadObjectEvents_ModifiedEventHandler other = pObject => otherHeard++;
            // Removing a handler that was never added must leave the host untouched.
            this.events.Modified -= this.Hear;
            this.events.Modified += other;
            this.events.Modified += this.Hear;
            this.events.Modified += this.Hear;
            // A fresh anonymous delegate equals no subscribed handler, so this removes nothing.
            this.events.Modified -= delegate { };
            // Hear is subscribed twice, so this removes one sink. That leaves other plus one Hear:
            // two connections, each hearing the next Modify once.
            this.events.Modified -= this.Hear;
            this.host.Modify();
            Assert.Equal(2, this.host.Connections);
            Assert.Equal(1, otherHeard);
            Assert.Single(this.heard);
            // This drops the remaining Hear sink, so only other hears the following Modify.
            this.events.Modified -= this.Hear;
            this.host.Modify();
            Assert.Equal(2, otherHeard);
            Assert.Single(this.heard);
        }

        [Fact]
        public void LastRemovalReleasesTheConnectionPointAndALaterAddHearsAgain()
        {
            this.events.Modified += this.Hear;
            this.events.Modified -= this.Hear;
            Assert.Equal(0, this.host.Connections);
            // Zero shows that each AddRef on the connection point was matched by a Release once
            // the last sink went.
            Assert.Equal(0, this.host.References);
            this.events.Modified += this.Hear;
            this.host.Modify();
            Assert.Single(this.heard);
        }

        [Fact]
        public void DisposeUnadvisesEverySinkAndReleasesTheConnectionPoint()
        {
            this.events.Modified += this.Hear;
            this.events.Modified += delegate { };
            ((IDisposable)this.events).Dispose();
            // After Dispose, Modify finds no sinks, so neither handler is heard.
            this.host.Modify();
            Assert.Empty(this.heard);
            Assert.Equal(0, this.host.Connections);
            Assert.Equal(0, this.host.References);
        }

        private void Hear(AcadObject pObject)
        {
            this.heard.Add(pObject);
        }
    }
}
