/*
 * Keeps equipped items charged by finding mana stones in inventory and applying the one that best
 * fits the items' total mana shortfall. The equipped and stones dictionaries map object ids to the
 * time their ID data was last seen; populateLists fills them and notifyID refreshes them.
 * requestUse sets waiting, then tryUse either asks for stale ID data or hands over to doUse, and
 * each later notifyID retries while waiting stays set. lastUse marks the last apply or move, so
 * older ID data counts as stale. Two WinForms timers drive this: the auto timer checks
 * periodically for low items, and the secure timer ends a request that never completed.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using Decal.Adapter;
using Decal.Adapter.Wrappers;

namespace EvviBex
{
    public class ManaStoneUser
    {
        /// <summary>
        /// Time of the last apply or move. Any ID data older than this is treated as stale because
        /// mana values have since changed.
        /// </summary>
        double lastUse = 0.0;
        bool waiting;
        bool automatic;
        bool shuttingDown = false;
        /// <summary>
        /// Maximum age of ID data, in UnixTime.NOW units, before it is refetched. The timers also
        /// derive their intervals from it: 900*60 = 54000 ms for the secure timer and 450*60 =
        /// 27000 ms for the auto timer.
        /// </summary>
        static int maxAge = 60;

		string sound;
        System.Collections.Generic.Dictionary<int, double> equipped;
        System.Collections.Generic.Dictionary<int, double> stones;
        Regex regexManaStone = new Regex("(Major Mana Stone|Greater Mana Stone|Great Mana Charge)$", 
            RegexOptions.Compiled);

        ThreadedSoundPlayer player;

        Timer autoTimer;
        Timer secureTimer;

        public ManaStoneUser(string soundFile)
        {
            sound = soundFile;
            automatic = false;
            waiting = false;
        }

        public void shutdown()
        {
            shuttingDown = true;
            exitAutoTimer();
            exitSecureTimer();
            exitPlayer();
        }

        /// <summary>
        /// Does nothing before populateLists has run or for ids in neither list. Stamping the entry
        /// with the current time makes it pass tryUse's staleness test; while a request is pending,
        /// each arrival retries tryUse.
        /// </summary>
        public void notifyID(int guid)
        {
            if (shuttingDown || equipped == null || stones == null)
            {
                return;
            }
            if (equipped.ContainsKey(guid))
            {
                equipped[guid] = UnixTime.NOW;
                if (waiting)
                {
                    tryUse();
                }
            }
            else if (stones.ContainsKey(guid))
            {
                stones[guid] = UnixTime.NOW;
                if (waiting)
                {
                    tryUse();
                }
            }
        }

        /// <summary>
        /// Plays only when a sound file is set and the low-mana alert option is on. The player is
        /// created on first use and reused until shutdown disposes it.
        /// </summary>
        public void alert()
        {
            if (!string.Empty.Equals(sound) && PluginCore.Instance.pluginSettings.chkLowManaAlert)
            {
                if (player == null)
                {
                    player = new ThreadedSoundPlayer(sound);
                }
                player.Play();
            }
        }

        public void StartStopAutoTimer()
        {
            if (!shuttingDown && PluginCore.Instance.pluginSettings.chkUseManaStone)
            {
                startAutoTimer();
            }
            else
            {
                exitAutoTimer();
            }
        }

        /// <summary>
        /// Convenience overload that always marks the request as automatic.
        /// </summary>
        public bool requestUse(bool autoRetry)
        {
            return requestUse(true, autoRetry);
        }

        /// <summary>
        /// Returns true only if a stone was applied immediately. It returns false when a request is
        /// already pending, when shutting down, or when ID data must be fetched first. In that last
        /// case waiting stays true, so later notifyID calls or the secure timer finish the request.
        /// </summary>
        public bool requestUse(bool auto, bool autoRetry)
        {
            if (waiting || shuttingDown) 
            { 
                return false; 
            }
            waiting = true;
            automatic = auto;

            // Rebuilds both lists from scratch, discarding the timestamps of any earlier request.
            populateLists();

            if (tryUse())
            {
                return true;
            }
            else if (autoRetry)
            {
                startSecureTimer();
            }
            return false;
        }

        /// <summary>
        /// Items whose names match the stone pattern go to stones, even if equipped; other items
        /// with equipped slots go to equipped. An item without ID data is stored with time 0, which
        /// tryUse always sees as stale.
        /// </summary>
        private void populateLists()
        {
            PluginCore core = PluginCore.Instance;
            equipped = new System.Collections.Generic.Dictionary<int, double>();
            stones = new System.Collections.Generic.Dictionary<int, double>();
            double now = UnixTime.NOW;
      
            foreach (WorldObject wo in core.worldFilter.GetInventory())
            {
                if (regexManaStone.IsMatch(wo.Name))
                {
                    if (!wo.HasIdData || wo.LastIdTime < lastUse || now - wo.LastIdTime > maxAge)
                    {
                        core.pluginHost.Actions.RequestId(wo.Id);
                    }
                    stones.Add(wo.Id, wo.HasIdData ? wo.LastIdTime : 0);
                }
                else if (wo.Values(LongValueKey.EquippedSlots, 0) > 0)
                {
                    if (!wo.HasIdData || wo.LastIdTime < lastUse || now - wo.LastIdTime > maxAge)
                    {
                        core.pluginHost.Actions.RequestId(wo.Id);
                    }
                    equipped.Add(wo.Id, wo.HasIdData ? wo.LastIdTime : 0);
                }
            }
        }

        /// <summary>
        /// Stops at the first stale entry, equipped items before stones, after requesting its ID
        /// again, so each call issues at most one request. Empty lists pass straight through to
        /// doUse.
        /// </summary>
        private bool tryUse()
        {
            PluginCore core = PluginCore.Instance;
            double now = UnixTime.NOW;

            foreach (System.Collections.Generic.KeyValuePair<int, double> kvp 
                in equipped)
            {
                if (kvp.Value < lastUse || now - kvp.Value > maxAge)
                {
                    core.pluginHost.Actions.RequestId(kvp.Key);
                    return false;
                }
            }

            foreach (System.Collections.Generic.KeyValuePair<int, double> kvp
                in stones)
            {
                if (kvp.Value < lastUse || now - kvp.Value > maxAge)
                {
                    core.pluginHost.Actions.RequestId(kvp.Key);
                    return false;
                }
            }

            return doUse();
        }

        /// <summary>
        /// Clears waiting and the secure timer first, so a request completes at most once. The
        /// shortfall is summed as maximum minus current mana over the equipped items that are still
        /// known to the world filter.
        /// </summary>
        private bool doUse()
        {
            waiting = false;
            exitSecureTimer();

            bool stone = false;
            int total = 0;
            int stoneID = 0;
            int max = 0;

            bool err = false;
            bool moveStone = false;
            bool useStone = false;

            PluginCore core = PluginCore.Instance;
            foreach (System.Collections.Generic.KeyValuePair<int, double> kvp 
                in equipped)
            {
                WorldObject wo = core.worldFilter[kvp.Key];
                if (wo != null)
                {
                    total += wo.Values(LongValueKey.MaximumMana, 0) - wo.Values(LongValueKey.CurrentMana, 0);
                }
            }

            foreach (System.Collections.Generic.KeyValuePair<int, double> kvp 
                in stones)
            {
                WorldObject wo = core.worldFilter[kvp.Key];
                if (wo != null)
                {
                    int mana = wo.Values(LongValueKey.CurrentMana, 0);
                    // Takes the first charged stone, then switches to a smaller stone that still
                    // covers the need while the current pick exceeds it, or to any larger stone
                    // while the current pick falls short. With a need of 300 and stones of 1000,
                    // 400 and 200, the pick goes 1000 then 400, and 200 is rejected; an exact
                    // match is kept.
                    if (mana > 0 && ((max < 1) || (max > total && mana < max && mana >= total) || (max < total && mana > max))) {
                        stoneID = wo.Id;
                        max = mana;
                    }
                }
            }

            if (stoneID != 0 && max > 0)
            {
                // A manual request whose best stone falls more than 250 short (need 600, stone
                // 300) only moves the stone and explains why. An automatic request always uses it.
                if (automatic || total - max <= 250)
                {
                    useStone = true;
                }
                else
                {
                    core.WriteToChat(string.Format("Your items need {0} mana, but I could only find a stone with {1} mana. The stone should now be at the front of your main pack, you can use it manually if you want.", total, max));
                    err = true;
                    moveStone = true;
                }
            }

            // An automatic run while the use option is off never applies a stone; a use is
            // downgraded to a move.
            if (automatic && !core.pluginSettings.chkUseManaStone)
            {
                moveStone = moveStone || useStone;
                useStone = false;
            }

            if (useStone)
            {
                // Counts as busy when actions report a busy state, or when out of peace mode with
                // a selection that is neither the character nor directly in its container. The
                // stone is applied anyway, but the player is warned and alerted.
                bool busy = core.pluginHost.Actions.BusyState > 0;
                if (!busy && core.pluginHost.Actions.CombatMode != CombatState.Peace && core.pluginHost.Actions.CurrentSelection != 0)
                {
                    WorldObject sel = core.worldFilter[core.pluginHost.Actions.CurrentSelection];
                    if (sel != null && sel.Id != core.charFilter.Id && sel.Container != core.charFilter.Id)
                    {
                        busy = true;
                    }
                }

                if (busy)
                {
                    core.WriteToChat("You seem to be busy, please make sure a mana stone has been used.");
                    err = true;
                }
                core.pluginHost.Actions.ApplyItem(stoneID, core.charFilter.Id);
                lastUse = UnixTime.NOW;
                stone = true;
            }
            else if (moveStone)
            {
                // Puts the stone in slot 0 of the character's own container, which the chat
                // message calls the front of the main pack.
                core.pluginHost.Actions.MoveItem(stoneID, core.charFilter.Id, 0, false);
                lastUse = UnixTime.NOW;
            }
            else
            {
                core.WriteToChat("Could not find a charged Mana Stone.");
                err = true;
            }

            if (err)
            {
                alert();
            }

            return stone;
        }

        private void exitPlayer()
        {
            if (player != null)
            {
                player.Dispose();
                player = null;
            }
        }

        /// <summary>
        /// The timer is created once and reused; each tick disposes it, so it fires at most once
        /// per start.
        /// </summary>
        private void startSecureTimer()
        {
            if (secureTimer == null)
            {
                secureTimer = new Timer();
                secureTimer.Interval = 900 * maxAge;
                secureTimer.Tick += new EventHandler(secureTimerMSU_Tick);
            }

            if (!secureTimer.Enabled) { secureTimer.Start(); }
        }

        /// <summary>
        /// Makes one last attempt; if that still cannot complete, the request is abandoned and the
        /// player is told and alerted.
        /// </summary>
        public void secureTimerMSU_Tick(object sender, EventArgs e)
        {
            exitSecureTimer();

            if (!shuttingDown && waiting)
            {
                tryUse();
                if (waiting)
                {
                    waiting = false;
                    PluginCore.Instance.WriteToChat("Secure Timer expired. You should use a mana stone manually.");
                    alert();
                }
            }
        }

        private void exitSecureTimer()
        {
            if (secureTimer != null)
            {
                secureTimer.Stop();
                secureTimer.Dispose();
                secureTimer = null;
            }
        }

        private void startAutoTimer()
        {
            if (autoTimer == null)
            {
                autoTimer = new Timer();
                autoTimer.Interval = 450 * ManaStoneUser.maxAge;
                autoTimer.Tick += new EventHandler(this.autoTimerMSU_Tick);
            }
            if (!autoTimer.Enabled) { autoTimer.Start(); }
        }

        /// <summary>
        /// Stale stones and equipped items get an ID request. Only fresh equipped items whose
        /// current mana is between 1 and 49 and below their maximum trigger requestUse. Once the
        /// first call sets waiting, any further calls in the same scan return false at once.
        /// </summary>
        public void autoTimerMSU_Tick(object sender, EventArgs e)
        {
            if (waiting || shuttingDown || !PluginCore.Instance.pluginSettings.chkUseManaStone) 
            { 
                return; 
            }

            PluginCore core = PluginCore.Instance;
            double now = UnixTime.NOW;

            foreach (WorldObject wo in core.worldFilter.GetInventory())
            {
                if (regexManaStone.IsMatch(wo.Name) ||
                    (wo.Values(LongValueKey.EquippedSlots, 0) > 0))
                {
                    if (!wo.HasIdData || wo.LastIdTime < lastUse || now - wo.LastIdTime > maxAge)
                    {
                        core.pluginHost.Actions.RequestId(wo.Id);
                    }
                    else if (wo.Values(LongValueKey.EquippedSlots, 0) > 0)
                    {
                        int max = wo.Values(LongValueKey.MaximumMana, 0);
                        int mana = wo.Values(LongValueKey.CurrentMana, 0);
                        if (mana > 0 && max > 0 && mana < max &&
                            mana < 50)
                        {
                            requestUse(true);
                        }
                    }
                }
            }
        }

        public void exitAutoTimer()
        {
            if (autoTimer != null)
            {
                autoTimer.Stop();
                autoTimer.Dispose();
                autoTimer = null;
            }
        }
    }
}
