/*
 * Runs the configuration update through Node against edited copies of the cluster file and checks
 * the recorded messages and the resulting configuration. Tests that expect a rejected or failed
 * update compare Dump output before and after, so any change to elements, links or the dumped
 * cluster values fails them. Tests that expect success check the entities that were renamed,
 * added, moved or removed, and Said checks each expected message with its parameters.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using Xunit;

namespace torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Tests
{
    public class UpdateConfigurationTests
    {
        [Fact]
        public void UpdateFromChangedFileReplacesTheKMatrixAndUpdatesTheNode()
        {
            // Sets cold start attempts to 10 and macrotick to 2, then expects both values applied
            // even though the macrotick change is reported as an uncritical incompliance. It also
            // expects each bus frame to reference exactly one frame of the current KMatrix, and
            // the channel A frame to keep its channel B partner.
            var node = new Node();
            var file = Node.File();
            Node.Named(file, "COLD-START-ATTEMPTS").Single().Value = "10";
            Node.Named(file, "MACROTICK").Single().Value = "2";

            Assert.True(node.Update(file));

            Assert.True(node.Said(MessageIDList.UpdateBusConfigurationOk));
            Assert.True(node.Updated);
            Assert.True(node.Manager.IsChanged);
            Assert.Equal(10, node.KMatrix.Cluster.Data.GColdStartAttempts[node.KMatrix.Cluster.TopNodes.Single()]);
            Assert.Equal(10, node.BusCfg.Cluster.Data.GColdStartAttempts[node.BusCfg.Cluster.TopNodes.Single()]);
            Assert.True(node.Said(MessageIDList.ClusterUpdateParameterIncompliantUncritical, "GdMacrotick"));
            Assert.Equal(2, node.BusCfg.Cluster.Data.GdMacrotick[node.BusCfg.Cluster.TopNodes.Single()]);
            Assert.All(node.BusCfg.Frame.TopNodes, frame => Assert.Contains(node.BusCfg.Frame.Relations.ECUFrameRef.Children(frame).Single(), node.KMatrix.Frame.TopNodes));
            Assert.Equal(new[] { "F1_1_0_32B" }, node.Ids(node.BusCfg.Frame.Relations.RelatedHILFrameOnTheSecondChannel.Children(node.BusCfg.Frame.GetEntity("F1_1_0_32A"))));
        }

        [Fact]
        public void FileOfAnotherVersionClassKeepsTheConfiguration()
        {
            var node = new Node();
            var before = node.Dump();
            var file = Node.File();
            // A root VERSION of 2.0.1 is expected to produce a version status naming FIBEX with
            // "3.0.0 3.1.0", a not supported message, no success message and an unchanged dump.
            file.Root.SetAttributeValue("VERSION", "2.0.1");

            node.Update(file);

            Assert.True(node.Said(MessageIDList.FC_RELATEDCOMMATRIXFILEVERSIONSTATUS, "FIBEX", "3.0.0 3.1.0"));
            Assert.True(node.Said(MessageIDList.FC_COMMATRIXFILEVERSIONNOTSUPPORTED));
            Assert.False(node.Said(MessageIDList.UpdateBusConfigurationOk));
            Assert.Equal(before, node.Dump());
        }

        [Fact]
        public void ChangedCriticalClusterParameterKeepsTheConfiguration()
        {
            var node = new Node();
            var before = node.Dump();
            var file = Node.File();
            // The expected parameters are strings, because Said compares by equality: the critical
            // message must carry GdCycle, the loaded value "5000" and the new value "4000", and
            // the update must be refused with the dump unchanged.
            Node.Named(file, "CYCLE").Single().Value = "4000";

            node.Update(file);

            Assert.True(node.Said(MessageIDList.ClusterUpdateParameterIncompliantCritical, "GdCycle", "5000", "4000"));
            Assert.True(node.Said(MessageIDList.ClusterUpdateNotPossible));
            Assert.False(node.Said(MessageIDList.UpdateBusConfigurationOk));
            Assert.Equal(before, node.Dump());
        }

        [Fact]
        public void UnreadableFileKeepsTheConfiguration()
        {
            // Three inputs are tried: text that is not XML, a file whose protocol is CAN with the
            // last CLUSTER attribute removed, and a path that does not exist.
            var malformed = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(malformed, "no communication matrix");
            var withoutFlexRay = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            var file = Node.File();
            Node.Named(file, "PROTOCOL").Single().Value = "CAN";
            // Removes the attribute by position, so which attribute goes depends on the attribute
            // order in the data file.
            Node.Named(file, "CLUSTER").Single().Attributes().Last().Remove();
            file.Save(withoutFlexRay);
            foreach (var path in new[] { malformed, withoutFlexRay, "data/missing.xml" })
            {
                // A fresh node per path keeps messages from an earlier iteration from satisfying
                // the assertions of a later one.
                var node = new Node();
                var before = node.Dump();

                node.Update(path);

                Assert.True(node.Said(MessageIDList.UpdateNotCompleted));
                Assert.False(node.Said(MessageIDList.UpdateBusConfigurationOk));
                Assert.Equal(before, node.Dump());
            }

            File.Delete(malformed);
            File.Delete(withoutFlexRay);
        }

        [Fact]
        public void ChannelBIsDroppedAndAddedBack()
        {
            var node = new Node();
            var singleChannel = Node.File();
            // Channel B is removed together with its connector and every channel reference to it,
            // so the file describes a single channel.
            foreach (var element in Node.Named(singleChannel, "CHANNEL", "CH_B").Concat(Node.Named(singleChannel, "CONNECTOR", "E1_B"))
                         .Concat(Node.Named(singleChannel, "CHANNEL-REF").Where(reference => (string)reference.Attribute("ID-REF") == "CH_B")))
            {
                element.Remove();
            }

            node.Update(singleChannel);

            // With one channel the frame ids are expected without a channel suffix; after the full
            // file is loaded again, both channels return and frames and signal instances are
            // expected with the A suffix. OrderBy makes the comparison independent of entity
            // order.
            Assert.Equal(new[] { "CH_A" }, node.Ids(node.BusCfg.Channel.TopNodes));
            Assert.Equal(new[] { "F1_1_0_32", "F2_2_0_32", "F3_3_1_32", "F4_4_0_64" }, node.Ids(node.BusCfg.Frame.TopNodes).OrderBy(id => id));

            node.Update(Node.File());

            Assert.Equal(new[] { "CH_A", "CH_B" }, node.Ids(node.BusCfg.Channel.TopNodes).OrderBy(id => id));
            Assert.Equal(new[] { "F1_1_0_32A", "F2_2_0_32A", "F3_3_1_32A", "F4_4_0_64A" }, node.Ids(node.BusCfg.Frame.TopNodes).OrderBy(id => id));
            Assert.Contains("F1_1_0_32_SI1A", node.Ids(node.BusCfg.SignalInstance.TopNodes));
        }

        [Fact]
        public void MessageSaverReceivesTheMessagesOfTheDelegate()
        {
            var file = Node.File();
            // Moving the second SLOT-ID to 6 is expected to produce MsgU1617 for F2, which gives
            // both routes a non-trivial message list to compare.
            Node.Named(file, "SLOT-ID").ElementAt(1).Value = "6";
            var throughDelegate = new Node();
            var throughSaver = new Node();

            throughDelegate.Update(file);
            throughSaver.Update(file, true);

            // Flattens each message into id and comma-joined parameters, so equality requires the
            // same messages with the same parameter text in the same order.
            Func<Node, string> messages = node => string.Join(";", node.Messages.Select(message => message.Item1 + ":" + string.Join(",", message.Item2)));
            Assert.True(throughSaver.Said(MessageIDList.MsgU1617, "F2"));
            Assert.True(throughSaver.Said(MessageIDList.UpdateBusConfigurationOk));
            Assert.Equal(messages(throughDelegate), messages(throughSaver));
        }

        [Fact]
        public void FailedUpdateIsRolledBack()
        {
            var node = new Node();
            var before = node.Dump();
            var file = Node.File();
            Node.Named(file, "SLOT-ID").ElementAt(1).Value = "6";
            Node.Named(file, "COLD-START-ATTEMPTS").Single().Value = "10";
            // Makes the sink throw on the reschedule message of F2, and the dump comparison shows
            // that the cold start change in the same update is not kept either.
            node.ThrowOn = MessageIDList.MsgU1617;

            node.Update(file);

            Assert.True(node.Said(MessageIDList.UpdateConfigurationFailed));
            Assert.True(node.Said(MessageIDList.WorkaroundUpdateConfiguration));
            Assert.False(node.Said(MessageIDList.UpdateBusConfigurationOk));
            Assert.Equal(before, node.Dump());
        }

        [Fact]
        public void FrameRemovedFromFileIsRemovedWithItsPorts()
        {
            var node = new Node();
            var file = Node.File();
            // Renaming frame F4 and its single FRAME-REF makes F4 absent from the file, which is
            // expected to remove its bus frame and port E3_F4 while the update still succeeds.
            Node.Named(file, "FRAME", "F4").Single().SetAttributeValue("ID", "F5");
            Node.Named(file, "FRAME-REF").Single(reference => (string)reference.Attribute("ID-REF") == "F4").SetAttributeValue("ID-REF", "F5");

            node.Update(file);

            Assert.True(node.Said(MessageIDList.MsgU1612, "F4"));
            Assert.DoesNotContain("F4_4_0_64A", node.Ids(node.BusCfg.Frame.TopNodes));
            Assert.DoesNotContain("E3_F4", node.Ids(node.BusCfg.AbstractPort.TopNodes));
            Assert.True(node.Said(MessageIDList.UpdateBusConfigurationOk));
        }

        [Fact]
        public void RescheduledFrameFollowsWithItsIdsAndTask()
        {
            var node = new Node();
            // Links the E1_F2 output port to a new communication task, so the test can check that
            // the task's LPDU links follow the frame to slot 6.
            var task = node.BusCfg.CommunicationTask.Generate("Task");
            node.BusCfg.CommunicationTask.Relations.IsParentOfBusCfgOutPort.Add(node.BusCfg.OutPort.GetEntity("E1_F2"), task);
            var file = Node.File();
            Node.Named(file, "SLOT-ID").ElementAt(1).Value = "6";

            node.Update(file);

            Assert.True(node.Said(MessageIDList.MsgU1617, "F2"));
            var frame = node.BusCfg.Frame.GetEntity("F2_6_0_32A");
            // The rescheduled frame is expected under new ids, with its ECU frame id, signal
            // instance and both LPDUs renamed to match.
            Assert.Equal("F2_6_0_32", node.BusCfg.Frame.Data.ECUFrameId[frame]);
            Assert.Equal(new[] { "F2_6_0_32_SI2A" }, node.Ids(node.BusCfg.Frame.Relations.IsParentOfBusCfgSignalInstance.Children(frame)));
            Assert.Equal(new[] { "F2_6_0_32_C0A", "F2_6_0_32_C32A" }, node.Ids(node.BusCfg.Frame.Relations.IsChildOfBusCfgLPDU.Children(frame)).OrderBy(id => id));
            Assert.Equal(new[] { "F2_6_0_32_C0A", "F2_6_0_32_C32A" }, node.Ids(node.BusCfg.CommunicationTask.Relations.IsParentOfBusCfgLPDU.Children(task)).OrderBy(id => id));
        }

        [Fact]
        public void SignalInstancesFollowTheFrame()
        {
            var node = new Node();
            var file = Node.File();
            Node.Named(file, "SIGNAL-INSTANCE", "SI3b").Single().Remove();
            // The XElement copy constructor makes a deep copy, and Elements().Single() requires
            // SI2 to have exactly one child, whose reference is pointed at signal S2b.
            var added = new XElement(Node.Named(file, "SIGNAL-INSTANCE", "SI2").Single());
            added.SetAttributeValue("ID", "SI2b");
            added.Elements().Single().SetAttributeValue("ID-REF", "S2b");
            Node.Named(file, "SIGNAL-INSTANCE", "SI2").Single().AddAfterSelf(added);

            node.Update(file);

            // The removed instance's signal S3b is expected to be reported for F3 and deleted with
            // its bus instance. The new S2b is expected to be selected automatically and attached
            // under port E1_F2.
            Assert.True(node.Said(MessageIDList.MsgU1614, "S3b", "F3"));
            Assert.DoesNotContain("F3_3_1_32_SI3bA", node.Ids(node.BusCfg.SignalInstance.TopNodes));
            Assert.DoesNotContain("S3bA", node.Ids(node.BusCfg.Signal.TopNodes));
            Assert.True(node.Said(MessageIDList.SelectKMatrixFrameForSimulationAutomatically, "S2b", "F2"));
            Assert.Contains("F2_2_0_32_SI2bA", node.Ids(node.BusCfg.OutPort.Relations.IsParentOfBusCfgSignalInstance.Children(node.BusCfg.OutPort.GetEntity("E1_F2"))));
        }

        [Fact]
        public void RemovedEcuLosesItsPortsAndFrames()
        {
            var node = new Node();
            var file = Node.File();
            // Removing ECU E3 is expected to raise WrongEcu with Gateway and to drop that ECU's
            // port and frame.
            Node.Named(file, "ECU", "E3").Single().Remove();

            node.Update(file);

            Assert.True(node.Said(MessageIDList.WrongEcu, "Gateway"));
            Assert.DoesNotContain("E3_F4", node.Ids(node.BusCfg.AbstractPort.TopNodes));
            Assert.DoesNotContain("F4_4_0_64A", node.Ids(node.BusCfg.Frame.TopNodes));
        }

        [Fact]
        public void RenamedPortKeepsItsSignals()
        {
            var node = new Node();
            var file = Node.File();
            Node.Named(file, "OUTPUT-PORT", "E2_F3").Single().SetAttributeValue("ID", "E2_F3_renamed");

            node.Update(file);

            // The bus port keeps its id E2_F3, while its ECU port id and its link to the KMatrix
            // port take the new name and its two signal instances stay.
            var port = node.BusCfg.OutPort.GetEntity("E2_F3");
            Assert.False(node.Said(MessageIDList.WrongEcuPort));
            Assert.Equal("E2_F3_renamed", node.BusCfg.OutPort.Data.ECUPortId[port]);
            Assert.Equal(new[] { "E2_F3_renamed" }, node.Ids(node.BusCfg.OutPort.Relations.IsParentOfKMatrixAbstractPort.Children(port)));
            Assert.Equal(2, node.BusCfg.OutPort.Relations.IsParentOfBusCfgSignalInstance.Children(port).Count());
        }

        [Fact]
        public void ChangedCodedDataTypeResetsTheCodedValues()
        {
            var node = new Node();
            var signal = node.BusCfg.Signal;
            signal.Data.CodedInitialValue[signal.GetEntity("S1A")] = 7UL;
            signal.Data.CodedInitialValue[signal.GetEntity("S3aA")] = 7UL;
            var file = Node.File();
            // Attributes().Single() requires the first CODED-TYPE element to have exactly one
            // attribute. Only S1A is expected to fall back to 0, while S3aA keeps 7, so the reset
            // is limited to signals of the changed type.
            Node.Named(file, "CODED-TYPE").First().Attributes().Single().Value = "A_UINT32";

            node.Update(file);

            Assert.Equal(0UL, signal.Data.CodedInitialValue[signal.GetEntity("S1A")]);
            Assert.Equal(7UL, signal.Data.CodedInitialValue[signal.GetEntity("S3aA")]);
        }

        [Fact]
        public void NodeWithoutClusterOnlyTakesTheNewKMatrix()
        {
            var node = new Node();
            // Unlinks the cluster from the BusCfg root; the cluster entity itself still exists, as
            // the later Single lookup shows. The update is expected to succeed and take 10 only
            // into the KMatrix, leaving the BusCfg value null.
            node.BusCfg.Root.Relations.IsParentOfBusCfgCluster.Clear(node.BusCfg.Root.TopNodes.Single());
            var file = Node.File();
            Node.Named(file, "COLD-START-ATTEMPTS").Single().Value = "10";

            node.Update(file);

            Assert.True(node.Said(MessageIDList.UpdateBusConfigurationOk));
            Assert.Equal(10, node.KMatrix.Cluster.Data.GColdStartAttempts[node.KMatrix.Cluster.TopNodes.Single()]);
            Assert.Null(node.BusCfg.Cluster.Data.GColdStartAttempts[node.BusCfg.Cluster.TopNodes.Single()]);
        }
    }
}
