/*
 * Predicts which inventory items drop on the coming deaths. requestPredict starts a wait.
 * tryPredict then scans the inventory, collects items that already have ID data and requests ID
 * data for the rest; a 2.5-second timer and notifyID both call it again until nothing is
 * outstanding. predict then runs three rounds, each taking up to the drop amount of the
 * highest-ranked items left. It raises onPredictionReady with the ranked map and that amount. The
 * waiting flag keeps only one prediction running at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using System.Windows.Forms;

namespace EvviBex {
    internal class DeathItemPredictor {
        public event onPredictionReadyHandler onPredictionReady;
        /// <summary>
        /// Starts true. The constructor clears it before calling reset(), which does nothing while
        /// this is set and would otherwise leave the lists null.
        /// </summary>
        private bool shuttingDown = true;
        /// <summary>
        /// True from requestPredict until predict runs. It blocks reset and new requests, and it
        /// gates notifyID and timer ticks.
        /// </summary>
        private bool waiting;
        private Timer secureTimer;
        private List<int> idRequested;
        /// <summary>
        /// Ids of inventory items known to have ID data for the current prediction.
        /// </summary>
        private List<int> inventory;

        public DeathItemPredictor() {
            shuttingDown = false;
            waiting = false;
            reset();
        }

        /// <summary>
        /// Refuses during a wait, so the lists of a running prediction are never replaced.
        /// </summary>
        private void reset() {
            if (shuttingDown || waiting)
                return;
            idRequested = new List<int>();
            inventory = new List<int>();
        }

        public void shutdown() {
            shuttingDown = true;
            waiting = false;
            exitSecureTimer();
            onPredictionReady = null;
        }

        public int Pending { get { return idRequested.Count; } }

        /// <summary>
        /// Acts only while waiting and only for an outstanding guid. It moves the guid to the known
        /// list and rescans.
        /// </summary>
        public void notifyID(int guid) {
            if (shuttingDown || !waiting)
                return;
            if (idRequested.Contains(guid)) {
                idRequested.Remove(guid);
                inventory.Add(guid);
                tryPredict();
            }
        }

        public void requestPredict() {
            if (shuttingDown || waiting)
                return;
            PluginCore pc = PluginCore.Instance;

            // A drop amount of zero means nothing would drop, so no scan is started.
            if (getDropAmount() < 1) {
                pc.WriteToChat("You are either below level 11 or you have enough Clutch of Miser augmentations to prevent item loss on NPK death.");
                return;
            }

            reset();
            waiting = true;
            pc.WriteToChat("Calculating which items will drop on next death. This might take a while.");
            tryPredict();
        }

        private void tryPredict() {
            PluginCore pc = PluginCore.Instance;
            // The outstanding list is built again on every pass from what the inventory holds
            // now, so an item that left it, or whose data came without a notification, is not
            // waited for.
            idRequested.Clear();
            // Items with ID data are recorded once. The rest are requested again on every pass,
            // whether that pass comes from notifyID or from the timer.
            foreach (WorldObject wo in PluginCore.Instance.worldFilter.GetInventory()) {
                if (wo.HasIdData) {
                    if (!(inventory.Contains(wo.Id)))
                        inventory.Add(wo.Id);
                }
                else {
                    pc.pluginHost.Actions.RequestId(wo.Id);
                    if (!(idRequested.Contains(wo.Id)))
                        idRequested.Add(wo.Id);
                }
            }
            // When everything is identified, the prediction runs at once and no timer is started.
            if (idRequested.Count > 0)
                startSecureTimer();
            else
                predict();
        }

        /// <summary>
        /// Clears waiting first, so notifications and ticks that arrive later do nothing.
        /// </summary>
        private void predict() {
            if (shuttingDown || !waiting)
                return;
            PluginCore pc = PluginCore.Instance;
            waiting = false;
            exitSecureTimer();

            int amountToLose = getDropAmount();

            // locals
            Dictionary<double, List<WorldObjectData>> valSorted;
            Dictionary<ObjectClass, double> maxPerOc;
            List<int> done = new List<int>();
            SortedDictionary<string, WorldObjectData> subSortTmp;
            SortedDictionary<string, WorldObjectData> output = new SortedDictionary<string, WorldObjectData>();

            // Rounds 1 to 3. Each round skips items chosen in an earlier round and takes the top
            // amountToLose of what is left.
            for (int w = 1; w < 4; w++) {
                subSortTmp = new SortedDictionary<string, WorldObjectData>();
                valSorted = new Dictionary<double, List<WorldObjectData>>();
                maxPerOc = new Dictionary<ObjectClass, double>();
                WorldObject worldObject;
                double value;
                foreach (int id in inventory) {
                    if (done.Contains(id))
                        continue;
                    worldObject = pc.worldFilter[id];
                    // Money, bonded items, items without a positive value and ids gone from the
                    // world filter never count.
                    if (worldObject == null ||
                        worldObject.ObjectClass == ObjectClass.Money ||
                        worldObject.Values(LongValueKey.Bonded, 0) == 1 ||
                        worldObject.Values(LongValueKey.Value, 0) <= 0)
                        continue;

                    // equipped items don't drop up to level 35
                    if (pc.charFilter.Level <= 35 &&
                        worldObject.Values(LongValueKey.EquippedSlots, 0) >= 1)
                        continue;

                    WorldObjectData wodCopy = new WorldObjectData(worldObject);

                    // oc math setup
                    value = wodCopy.DropValue;
                    // Highest DropValue per object class among the items still in play this round.
                    if (!maxPerOc.ContainsKey(wodCopy.ObjCls))
                        maxPerOc.Add(wodCopy.ObjCls, value);
                    else
                        maxPerOc[wodCopy.ObjCls] = Math.Max(maxPerOc[wodCopy.ObjCls], value);

                    if (!valSorted.ContainsKey(value))
                        valSorted.Add(value, new List<WorldObjectData>());
                    valSorted[value].Add(wodCopy);
                }

                // n drops: sort, adjust value (oc), apply
                foreach (KeyValuePair<double, List<WorldObjectData>> sortedEntry in valSorted) {
                    foreach (WorldObjectData wod in sortedEntry.Value) {
                        // oc math
                        double ocValue = wod.DropValue;
                        // Only the first item met whose value equals its class maximum keeps its
                        // full value. The maximum is then set to 0, so a second item of equal
                        // value is halved. Example: values 1000 and 600 in one class rank as 1000
                        // and 300. Because maxPerOc is rebuilt each round, the 600 item counts as
                        // 600 in a later round once the 1000 item is taken.
                        if (maxPerOc[wod.ObjCls] == ocValue)
                            maxPerOc[wod.ObjCls] = 0;
                        else
                            ocValue = Math.Round(ocValue / 2);
                        wod.ValueInOC = ocValue;
                        // Ascending key order sorts by round first. Within a round, 9999999 minus
                        // the value shrinks as the value grows, so higher values come first, and
                        // the id keeps equal values unique. Example: value 1000 gives
                        // d1##9998999##id, which sorts ahead of value 300's d1##9999699##id.
                        string subSortKey = string.Format("d{0}##{1}##{2}", w, (9999999.0 - ocValue), wod.Id);
                        subSortTmp.Add(subSortKey, wod);
                    }
                }
                int p = 0;
                foreach (KeyValuePair<string, WorldObjectData> entry in subSortTmp) {
                    done.Add(entry.Value.Id);
                    output.Add(entry.Key, entry.Value);
                    // p counts the items taken, so a round yields at most amountToLose items.
                    if (++p >= amountToLose)
                        break;
                }
            }    // 1-3
            try {
                // An exception thrown here is reported through WriteError instead of leaving
                // predict.
                onPredictionReady(output, amountToLose);
            }
            catch (Exception ex) { pc.WriteError(ex); }
        }

        /// <summary>
        /// Below level 11 nothing drops. Otherwise the old method uses level/10 + 2. The current
        /// method uses level/20 + 2 minus five per Clutch of Miser augmentation. Both are floored
        /// and kept within 0 to 15. Example: level 55 gives 7 with the old method and 4 with the
        /// current one. With one augmentation it gives 0, because 4.75 − 5 is floored and then
        /// raised to 0.
        /// </summary>
        private int getDropAmount() {
            PluginCore pc = PluginCore.Instance;
            if (pc.charFilter.Level < 11)
                return 0;

            double unprotected;
            if (pc.pluginSettings.chkDIOldMethod)
                unprotected = Math.Min(15, pc.charFilter.Level / 10 + 2);
            else
                unprotected = Math.Min(15, pc.charFilter.Level / 20 + 2) - (pc.ClutchOfMiserAugs * 5);

            return Math.Max(0, (int)Math.Min(15, Math.Floor(unprotected)));
        }

        /// <summary>
        /// 2.5-second timer, created once and started only when it is stopped.
        /// </summary>
        private void startSecureTimer() {
            if (this.secureTimer == null) {
                this.secureTimer = new Timer();
                this.secureTimer.Interval = 2500;
                this.secureTimer.Tick += new EventHandler(secureTimerDIP_Tick);
            }
            if (!secureTimer.Enabled)
                secureTimer.Start();
        }

        /// <summary>
        /// Each tick rescans the inventory, which also re-sends ID requests for items still lacking
        /// data.
        /// </summary>
        public void secureTimerDIP_Tick(object sender, EventArgs e) {
            if (shuttingDown) {
                exitSecureTimer();
                return;
            }
            if (waiting)
                tryPredict();
        }

        private void exitSecureTimer() {
            if (this.secureTimer != null) {
                this.secureTimer.Stop();
                this.secureTimer.Dispose();
                this.secureTimer = null;
            }
        }

        public delegate void onPredictionReadyHandler(SortedDictionary<string, WorldObjectData> drops, int perDeath);
    }
}
