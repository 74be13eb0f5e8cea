/*
 * Drives AuditLogger over a two-level Calibration graph, a sample with a label list, and a User.
 * The Snapshot delegate serializes whatever the calibration field holds and counts its calls.
 * MoveTo swaps in a deserialized copy and retargets the logger, so undo and redo can be walked
 * like a caller would.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using ApexZDriver.v200.Concretes;
using Newtonsoft.Json;
using Xunit;

namespace ApexZDriver.v200.Tests
{
    /// <summary>
    /// One class, so xunit runs these one at a time: the interceptor's list of loggers is static.
    /// </summary>
    public class AuditLoggerTests
    {
        /// <summary>
        /// xunit builds a new class instance per test, so each test starts from FlowRate 1 and
        /// Model A.
        /// </summary>
        private Calibration calibration = new Calibration
        {
            InstrumentParam = new InstrumentParam { Model = "A" },
            FlowParam = new FlowParam { FlowRate = 1 }
        };

        private class Node
        {
            public Node Child { get; set; }
            public Node Parent { get; set; }
        }

        private int snapshotsTaken;

        /// <summary>
        /// Reads the field at call time, so after MoveTo replaces the calibration, snapshots
        /// describe the new object.
        /// </summary>
        private object Snapshot()
        {
            snapshotsTaken++;
            return JsonConvert.SerializeObject(calibration);
        }

        private AuditLogger LogCalibration() => new AuditLogger(calibration, Snapshot);

        /// <summary>
        /// Moves to the entry and puts its snapshot in place, as a caller does.
        /// </summary>
        private void MoveTo(AuditLogger logger, AuditLogEntry entry)
        {
            // Order matters: set the index, restore the snapshot into a fresh object, then point
            // the logger at it so later edits on it are logged.
            logger.CurrentLogIndex = entry;
            calibration = JsonConvert.DeserializeObject<Calibration>((string)entry.DataSnapshotBefore);
            logger.SetLoggingTarget(calibration, Snapshot);
        }

        [Fact]
        public void PropertyChangeInTheGraphIsLogged()
        {
            var before = JsonConvert.SerializeObject(calibration);
            var logger = LogCalibration();

            calibration.FlowParam.FlowRate = 2;

            var entry = Assert.Single(logger.AuditLogEntries);
            // Identifier spells the type and property path as words, and the values come back as
            // boxed floats matching 1f and 2f.
            Assert.Equal(("Calibration Flow Param", "Flow Rate", 1f, 2f), (entry.Identifier, entry.PropertyName, entry.Before, entry.After));
            Assert.Same(calibration.FlowParam, entry.Object);
            Assert.Same(calibration, entry.Parent);
            Assert.Equal(before, entry.DataSnapshotBefore);
            Assert.False(entry.IsCollectionModified);

            var root = new Node();
            root.Child = new Node { Parent = root };
            // The child's Parent points back to root, making a cycle; logging is still expected to
            // reach the child.
            Assert.True(new AuditLogger(root, Snapshot).IsLoggingEnabledOnChild(root.Child));
        }

        [Fact]
        public void CollectionChangesAreLogged()
        {
            var sample = new SimplifiedSample { channelLabels = new ObservableCollection<string> { "0.3" } };
            var logger = new AuditLogger(sample, () => JsonConvert.SerializeObject(sample));

            // Trace: Add puts 0.5 at index 1 (before -1), the set replaces 0.3 with 0.4 at index
            // 0, and RemoveAt(1) drops 0.5 (after -1).
            sample.channelLabels.Add("0.5");
            sample.channelLabels[0] = "0.4";
            sample.channelLabels.RemoveAt(1);

            var entries = logger.AuditLogEntries.Select(e => (e.Identifier, e.PropertyName, e.IsCollectionModified, e.Before, e.After, e.CollectionIndexBefore, e.CollectionIndexAfter));
            Assert.Equal(new[]
            {
                ("Simplified Sample", "Channel Labels", true, (object)null, (object)"0.5", -1, 1),
                ("Simplified Sample", "Channel Labels", true, "0.3", "0.4", 0, 0),
                ("Simplified Sample", "Channel Labels", true, "0.5", null, 1, -1)
            }, entries);
        }

        [Fact]
        public void UndoAndRedoStepThroughSnapshots()
        {
            var logger = LogCalibration();
            var initial = JsonConvert.SerializeObject(calibration);
            calibration.FlowParam.FlowRate = 2;
            var afterFirstEdit = JsonConvert.SerializeObject(calibration);
            // Waits up to 15 seconds for Snapshot to have run twice, so the state after the first
            // edit is captured before the second edit.
            Assert.True(SpinWait.SpinUntil(() => snapshotsTaken == 2, 15000));
            calibration.InstrumentParam.Model = "B";
            var latest = JsonConvert.SerializeObject(calibration);
            Assert.False(logger.IsRedoAvailable);

            // Undo walks back from the newest entry: the first call yields the second edit's
            // entry, whose snapshot is the state after the first edit.
            var undo = logger.GetPreviousDataSnapshot();
            Assert.Equal(afterFirstEdit, undo.DataSnapshotBefore);
            MoveTo(logger, undo);
            Assert.True(logger.IsUndoAvailable && logger.IsRedoAvailable);
            undo = logger.GetPreviousDataSnapshot();
            Assert.Equal(initial, undo.DataSnapshotBefore);
            MoveTo(logger, undo);
            Assert.False(logger.IsUndoAvailable);

            var redo = logger.GetNextDataSnapshot();
            Assert.Equal(afterFirstEdit, redo.DataSnapshotBefore);
            MoveTo(logger, redo);
            redo = logger.GetNextDataSnapshot();
            Assert.Equal(latest, redo.DataSnapshotBefore);
            MoveTo(logger, redo);
            Assert.False(logger.IsRedoAvailable);
            Assert.Equal("B", calibration.InstrumentParam.Model);
        }

        [Fact]
        public void EditAfterUndoDropsLaterEntries()
        {
            var logger = LogCalibration();
            calibration.FlowParam.FlowRate = 2;
            calibration.InstrumentParam.Model = "B";
            MoveTo(logger, logger.GetPreviousDataSnapshot());

            // After stepping back one entry, a new edit is expected to leave only its own entry
            // and clear redo.
            calibration.FlowParam.FlowRateUnits = "LPM";

            var entry = Assert.Single(logger.AuditLogEntries);
            Assert.Equal("Flow Rate Units", entry.PropertyName);
            Assert.False(logger.IsRedoAvailable);
        }

        [Fact]
        public void RepeatedEditsFoldAndAnEditBackCancels()
        {
            var logger = LogCalibration();

            // Two edits to one property fold into one entry with the first Before (1) and the
            // latest After (3); setting 1 again cancels it.
            calibration.FlowParam.FlowRate = 2;
            calibration.FlowParam.FlowRate = 3;
            var entry = Assert.Single(logger.AuditLogEntries);
            Assert.Equal((1f, 3f), (entry.Before, entry.After));

            calibration.FlowParam.FlowRate = 1;
            Assert.Empty(logger.AuditLogEntries);
        }

        [Fact]
        public void IgnoredNamesAndEqualValuesAreNotLogged()
        {
            var user = new User();
            var logger = new AuditLogger(user, () => JsonConvert.SerializeObject(user));

            // Only one entry, for Password, is expected, although a user also carries a salt.
            user.SetPassword("s3cret");

            var entry = Assert.Single(logger.AuditLogEntries);
            Assert.Equal(("User", "Password"), (entry.Identifier, entry.PropertyName));

            logger = LogCalibration();
            // A new FlowParam with the same values counts as unchanged and is not logged.
            calibration.FlowParam = new FlowParam { FlowRate = 1 };
            Assert.Empty(logger.AuditLogEntries);

            // With a null target, this logger records nothing when the calibration changes.
            logger = new AuditLogger(null, Snapshot);
            calibration.FlowParam.FlowRate = 2;
            Assert.Empty(logger.AuditLogEntries);
        }
    }
}
