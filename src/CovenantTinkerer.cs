/*
 * Works out how many tinks to put into each protection of a piece that passes the covenant check.
 * A request checks the object, asks the host for its ID data and starts a five-second timer that
 * re-sends the ID request for every guid still waiting. notifyID is called when data arrives. It
 * drops the guid, builds a CovenantData from a fresh WorldObjectData and, if the piece has fewer
 * than ten tinks, runs the greedy fill; the result is raised through onCalculationReady.
 * Multipliers come from the highest-difficulty spell found in each listed spell family. After
 * shutdown no request, calculation or event happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Decal.Filters;

namespace EvviBex {
    public class CovenantTinkerer {
        /// <summary>
        /// Raised with the source data and the filled CovenantData. shutdown clears every
        /// subscriber.
        /// </summary>
        public event onCalculationReadyHandler onCalculationReady;
        /// <summary>
        /// Windows Forms timer, so its ticks run on the UI thread. It is null whenever stopped,
        /// because exitSecureTimer disposes it.
        /// </summary>
        private Timer secureTimer;
        /// <summary>
        /// Guids whose ID data is still awaited. A guid is listed at most once, because a request
        /// for a guid already on the list is ignored.
        /// </summary>
        private List<int> idRequested;
        private bool shuttingDown = false;

        public CovenantTinkerer() {
            idRequested = new List<int>();
        }

        /// <summary>
        /// Count of guids still awaiting ID data.
        /// </summary>
        public int Pending { get { return idRequested.Count; } }

        /// <summary>
        /// Sets the flag before stopping the timer, so a late notifyID or request finds the object
        /// closed.
        /// </summary>
        public void shutdown() {
            shuttingDown = true;
            onCalculationReady = null;
            exitSecureTimer();
        }

        /// <summary>
        /// Ignores guids already waiting, guids unknown to the world filter and objects failing
        /// seemsToBeCovenant, so the list only holds pieces that can be calculated.
        /// </summary>
        public void requestOptimalTinks(int guid) {
            if (shuttingDown)
                return;
            if (idRequested.Contains(guid))
                return;
            WorldObject wo = PluginCore.Instance.worldFilter[guid];
            if (wo == null || !WorldObjectData.seemsToBeCovenant(wo))
                return;
            idRequested.Add(guid);
            PluginCore.Instance.pluginHost.Actions.RequestId(guid);
            // The timer keeps re-sending the request every five seconds until notifyID removes the
            // guid.
            startSecureTimer();
        }

        /// <summary>
        /// A guid that is not on the list is ignored, apart from the timer check at the end.
        /// </summary>
        public void notifyID(int guid) {
            if (!shuttingDown && idRequested.Contains(guid)) {
                idRequested.Remove(guid);
                WorldObject wo = PluginCore.Instance.worldFilter[guid];
                if (wo != null) {
                    WorldObjectData wod = new WorldObjectData(wo);
                    // Pieces already at ten or more tinks leave the list without a calculation or
                    // an event.
                    if (wod.Tinks < 10) {
                        CovenantData cd = new CovenantData(wod);
                        calculateOptimalTinks(cd, wod);
                    }
                }
            }
            // Stops the timer once nothing is outstanding. After shutdown it stops the timer
            // regardless.
            if (shuttingDown || idRequested.Count == 0)
                exitSecureTimer();
        }

        /// <summary>
        /// Creates the timer on first use and starts it only when it is stopped, so repeated
        /// requests share one timer.
        /// </summary>
        private void startSecureTimer() {
            if (this.secureTimer == null) {
                this.secureTimer = new Timer();
                this.secureTimer.Interval = 5000;
                this.secureTimer.Tick += new EventHandler(secureTimerCT_Tick);
            }
            if (!secureTimer.Enabled)
                secureTimer.Start();
        }

        /// <summary>
        /// Re-sends an ID request for every outstanding guid. With none left, it disposes the timer
        /// instead.
        /// </summary>
        public void secureTimerCT_Tick(object sender, EventArgs e) {
            if (idRequested.Count == 0) {
                exitSecureTimer();
                return;
            }
            PluginCore pc = PluginCore.Instance;
            foreach (int id in idRequested) {
                pc.pluginHost.Actions.RequestId(id);
            }
        }

        private void exitSecureTimer() {
            if (this.secureTimer != null) {
                this.secureTimer.Stop();
                this.secureTimer.Dispose();
                this.secureTimer = null;
            }
        }

        /// <summary>
        /// Fills w in place, then hands it to the subscribers together with the untouched source
        /// data.
        /// </summary>
        private void calculateOptimalTinks(CovenantData w, WorldObjectData wod) {
            if (this.shuttingDown)
                return;
            this.getOptimalTinks(ref w);
            if (onCalculationReady != null)
                onCalculationReady(wod, w);
        }

        /// <summary>
        /// Greedy fill. Damage types are visited in the user's importance order, and each one takes
        /// tinks while (tinked value + step) × spell multiplier stays within 2 + minProtTreshold +
        /// 0.01, which is 2.01 on the first pass. Example: with base 1.0, step 0.4 and multiplier
        /// 1.0, 1.4 and 1.8 pass and 2.2 fails, giving two tinks. With multiplier 1.1, 1.54 and
        /// 1.98 pass. Tinks, which includes the tinks already on the piece, never passes ten.
        /// </summary>
        private void getOptimalTinks(ref CovenantData w) {
            PluginCore pc = PluginCore.Instance;
            // The first letter of each entry, lowercased, picks the damage letter (a, b, c, f, l,
            // p, s). The full entry string is the key in ArmorTinks.
            string[] impOrder = pc.pluginSettings.ProtectionImportance;
            char k;
            double step, curProt, mul;
            for (int threshold = 0; threshold < 6; threshold++) {
                double minProtTreshold = threshold / 10;
                for (int i = 0; i < impOrder.Length; i++) {
                    k = impOrder[i].ToLower()[0];
                    // Letters b, p and s rise by 0.2 per tink, and every other letter by 0.4.
                    step = (k == 'b' || k == 'p' || k == 's' ? 0.2 : 0.4);
                    w.ProtAndMultiplier(k, out curProt, out mul);
                    // Goes on from the value an earlier pass stored, so no tink is counted twice.
                    curProt = w.getTinkedProt(k, false);
                    while (w.Tinks < 10 && ((curProt + step) * mul <= 2 + minProtTreshold + 0.010)) {
                        // A key appears in ArmorTinks only once it has received at least one tink.
                        if (!w.ArmorTinks.ContainsKey(impOrder[i]))
                            w.ArmorTinks.Add(impOrder[i], 0);
                        w.Tinks++;
                        w.ArmorTinks[impOrder[i]] = w.ArmorTinks[impOrder[i]] + 1;
                        curProt += step;
                    }
                    // setTinkedProt caps the stored value at 2.
                    w.setTinkedProt(k, curProt);
                    if (w.Tinks >= 10)
                        break;
                }
                if (w.Tinks >= 10)
                    break;
            }   // thresholds loop
        }

        /// <summary>
        /// Working copy of one piece. The P fields keep the base protections, while the PT fields
        /// start equal to them and receive the tinked values. Tinks counts existing plus planned
        /// tinks, and ArmorTinks holds the planned tinks per importance entry.
        /// </summary>
        public class CovenantData {
            public int Id;
            public string Name;
            public int Tinks;
            public List<int> SpellIds;
            public int AL;
            public double AcidP, BludgP, FireP, FrostP, LightP, PiercP, SlashP;     // armor basevalues
            public double AcidPT, BludgPT, FirePT, FrostPT, LightPT, PiercPT, SlashPT;     // value after tinking (before multipliers)
            public Dictionary<string, int> ArmorTinks;  // to tinks
            /// <summary>
            /// Captures the integer that follows "by " in a spell description. getMultiplier adds
            /// it as a percentage.
            /// </summary>
            Regex pointRegex = new Regex("by ([0-9]+)");

            public CovenantData(WorldObjectData wod) {
                this.Id = wod.Id;
                this.Name = wod.Name;
                this.Tinks = wod.Tinks;
                this.SpellIds = wod.SpellIds;
                this.AcidP = wod.AcidP;
                this.BludgP = wod.BludgP;
                this.FireP = wod.FireP;
                this.FrostP = wod.FrostP;
                this.LightP = wod.LightP;
                this.PiercP = wod.PiercP;
                this.SlashP = wod.SlashP;
                this.AcidPT = wod.AcidP;
                this.BludgPT = wod.BludgP;
                this.FirePT = wod.FireP;
                this.FrostPT = wod.FrostP;
                this.LightPT = wod.LightP;
                this.PiercPT = wod.PiercP;
                this.SlashPT = wod.SlashP;
                this.ArmorTinks = new Dictionary<string, int>();
            }

            /// <summary>
            /// Returns the base protection and spell multiplier for one damage letter. Any other
            /// letter gives 0 and 1.
            /// </summary>
            public void ProtAndMultiplier(char damage, out double prot, out double mul) {
                switch (damage) {
                    case 'a':
                        prot = AcidP;
                        mul = getAcidMultiplier();
                        break;
                    case 'b':
                        prot = BludgP;
                        mul = getBludgMultiplier();
                        break;
                    case 'c':
                        prot = FrostP;
                        mul = getFrostMultiplier();
                        break;
                    case 'f':
                        prot = FireP;
                        mul = getFireMultiplier();
                        break;
                    case 'l':
                        prot = LightP;
                        mul = getLightMultiplier();
                        break;
                    case 'p':
                        prot = PiercP;
                        mul = getPiercMultiplier();
                        break;
                    case 's':
                        prot = SlashP;
                        mul = getSlashMultiplier();
                        break;
                    default:
                        prot = 0;
                        mul = 1;
                        break;
                }
            }

            /// <summary>
            /// Unknown letters change nothing. Stored values are capped at 2.
            /// </summary>
            public void setTinkedProt(char damage, double prot) {
                switch (damage) {
                    case 'a':
                        AcidPT = Math.Min(2, prot);
                        break;
                    case 'b':
                        BludgPT = Math.Min(2, prot);
                        break;
                    case 'c':
                        FrostPT = Math.Min(2, prot);
                        break;
                    case 'f':
                        FirePT = Math.Min(2, prot);
                        break;
                    case 'l':
                        LightPT = Math.Min(2, prot);
                        break;
                    case 'p':
                        PiercPT = Math.Min(2, prot);
                        break;
                    case 's':
                        SlashPT = Math.Min(2, prot);
                        break;
                }
            }

            /// <summary>
            /// With withBuff set, the tinked value is multiplied by the spell multiplier. The
            /// result is capped at 2 either way, and unknown letters give 0. Example: 1.8 with a
            /// 1.2 multiplier gives 2.16, which is returned as 2.
            /// </summary>
            public double getTinkedProt(char damage, bool withBuff) {
                switch (damage) {
                    case 'a':
                        return Math.Min(2, AcidPT * (withBuff ? getAcidMultiplier() : 1));
                    case 'b':
                        return Math.Min(2, BludgPT * (withBuff ? getBludgMultiplier() : 1));
                    case 'c':
                        return Math.Min(2, FrostPT * (withBuff ? getFrostMultiplier() : 1));
                    case 'f':
                        return Math.Min(2, FirePT * (withBuff ? getFireMultiplier() : 1));
                    case 'l':
                        return Math.Min(2, LightPT * (withBuff ? getLightMultiplier() : 1));
                    case 'p':
                        return Math.Min(2, PiercPT * (withBuff ? getPiercMultiplier() : 1));
                    case 's':
                        return Math.Min(2, SlashPT * (withBuff ? getSlashMultiplier() : 1));
                }
                return 0;
            }

            /// <summary>
            /// Each of these getters passes the four family numbers for its damage type to
            /// getMultiplier.
            /// </summary>
            public double getAcidMultiplier() {
                return getMultiplier(new int[] { 162, 188, 381, 449 });
            }

            public double getBludgMultiplier() {
                return getMultiplier(new int[] { 164, 176, 383, 464 });
            }

            public double getFrostMultiplier() {
                return getMultiplier(new int[] { 166, 184, 387, 467 });
            }

            public double getLightMultiplier() {
                return getMultiplier(new int[] { 168, 182, 397, 477 });
            }

            public double getFireMultiplier() {
                return getMultiplier(new int[] { 170, 186, 385, 480 });
            }

            public double getPiercMultiplier() {
                return getMultiplier(new int[] { 172, 180, 393, 495 });
            }

            public double getSlashMultiplier() {
                return getMultiplier(new int[] { 174, 178, 395, 503 });
            }

            /// <summary>
            /// For each listed family, keeps the spell in SpellIds with the highest Difficulty;
            /// zero ids are skipped, and on a tie the first one found stays. It then adds N/100 for
            /// each kept spell whose description matches "by N". Two families reading "by 20" and
            /// "by 10" give 1 + 0.20 + 0.10 = 1.30. With no matches the result stays 1.
            /// </summary>
            private double getMultiplier(int[] families) {
                SpellTable spellTable = PluginCore.Instance.spellTable;
                List<int> fams = new List<int>(families);
                Dictionary<int, Spell> famsFound = new Dictionary<int, Spell>();
                for (int i = 0; i < SpellIds.Count; i++) {
                    int spellId = SpellIds[i];
                    if (spellId == 0)
                        continue;
                    Spell s = spellTable.GetById(spellId);
                    if (!fams.Contains(s.Family))
                        continue;
                    if (famsFound.ContainsKey(s.Family) && s.Difficulty > famsFound[s.Family].Difficulty)
                        famsFound[s.Family] = s;
                    else if (!famsFound.ContainsKey(s.Family))
                        famsFound.Add(s.Family, s);
                }
                double mul = 1;
                Match m;
                foreach (KeyValuePair<int, Spell> kvp in famsFound) {
                    if (kvp.Value == null)
                        continue;
                    m = pointRegex.Match(kvp.Value.Description);
                    if (!m.Success)
                        continue;
                    double point = Convert.ToDouble(m.Groups[1].ToString());
                    mul += point / 100.0;
                }
                return mul;
            }
        }

        public delegate void onCalculationReadyHandler(WorldObjectData wod, CovenantData armor);
    }
}
