using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// The unit's saved states, in the unit's order.
    /// </summary>
    internal class SavedStateListEventArgs : EventArgs
    {
        internal SavedStateListEventArgs(List<SavedState> savedStates)
        {
            SavedStates = savedStates;
        }

        internal List<SavedState> SavedStates { get; }
    }

    /// <summary>
    /// The state a transition has reached; PercTransitioned is -1 when a state was applied at once.
    /// </summary>
    internal class SavedStateTransitionArgs : EventArgs
    {
        internal SavedStateTransitionArgs(SavedState currentState, int percTransitioned)
        {
            CurrentState = currentState;
            PercTransitioned = percTransitioned;
        }

        internal SavedState CurrentState { get; }
        internal int PercTransitioned { get; }
    }

    /// <summary>
    /// Keeps the connector's copy of the unit's saved states (the unit holds the list), changes the list on the
    /// unit, and applies a saved state through the ManualVitalsController, at once or stepped once a second
    /// over a transition time.
    /// </summary>
    internal class SavedStatesController : IDisposable
    {
        internal delegate void SavedStatesListUIUpdateEventHandler(object sender, SavedStateListEventArgs e);
        internal delegate void SavedStateTransitionUIUpdateEventHandler(object sender, SavedStateTransitionArgs e);

        private const int TransitionStepMs = 1000;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly ManualVitalsController vitalsCont;
        private readonly CommController commCont;
        private readonly List<SavedState> savedStates = new List<SavedState>();
        private readonly object transitionLock = new object();
        private System.Timers.Timer transitionTimer;
        private SavedStateTransitionModel transition;
        private SavedState selectedState;
        private bool selectFirst;

        internal SavedStatesController(ManualVitalsController vitalsCont, CommController commCont)
        {
            this.vitalsCont = vitalsCont;
            this.commCont = commCont;
        }

        internal event SavedStatesListUIUpdateEventHandler SavedStatesListUIUpdateEvent;
        internal event SavedStateTransitionUIUpdateEventHandler SavedStateTransitionUIUpdateEvent;

        /// <summary>
        /// Name of the state last applied, or "" when none.
        /// </summary>
        internal string SelectedSavedStateName => selectedState?.name ?? string.Empty;

        /// <summary>
        /// Listens for the unit's saved states. Unless keepCurrentList is set, the list is emptied and asked
        /// for anew; with selectFirst the first state that arrives becomes the selected one.
        /// </summary>
        internal async void Start(bool keepCurrentList, bool selectFirst)
        {
            this.selectFirst = selectFirst;
            JSONProcessor.Instance.SavedStateItemEvent += HandleSavedStateItem;
            if (!keepCurrentList)
            {
                lock (savedStates)
                {
                    savedStates.Clear();
                }
                await commCont.SetupAndSendJSONMessage(new SavedStateListRequest());
            }
        }

        public void Dispose()
        {
            JSONProcessor.Instance.SavedStateItemEvent -= HandleSavedStateItem;
            StopTransition();
        }

        /// <summary>
        /// Adds a copy of the state to the end of the unit's list.
        /// </summary>
        internal async Task<bool> TryAdd(SavedState savedState)
        {
            var copy = savedState.DeepCopy();
            List<SavedState> list;
            lock (savedStates)
            {
                savedStates.RemoveAll(s => s.name == copy.name);
                copy.index = savedStates.Count;
                savedStates.Add(copy);
                list = savedStates.ToList();
            }
            bool sent = await commCont.SetupAndSendJSONMessage(new SavedStateAdd { savedStateToAdd = copy });
            SavedStatesListUIUpdateEvent?.Invoke(this, new SavedStateListEventArgs(list));
            return sent;
        }

        internal async Task<bool> TryRemove(int index)
        {
            SavedState removed;
            List<SavedState> list;
            lock (savedStates)
            {
                if (index < 0 || index >= savedStates.Count)
                {
                    return false;
                }
                removed = savedStates[index];
                savedStates.RemoveAt(index);
                Renumber();
                list = savedStates.ToList();
            }
            bool sent = await commCont.SetupAndSendJSONMessage(new SavedStateRemove { remove = removed.name });
            SavedStatesListUIUpdateEvent?.Invoke(this, new SavedStateListEventArgs(list));
            return sent;
        }

        /// <summary>
        /// Moves a state one place up; the caller moves its own list the same way.
        /// </summary>
        internal bool TryMoveUpInList(int index) => TrySwap(index, index - 1);

        internal bool TryMoveDownInList(int index) => TrySwap(index, index + 1);

        /// <summary>
        /// The first saved state of that name, or null.
        /// </summary>
        internal SavedState PeekSavedState(string name)
        {
            lock (savedStates)
            {
                return savedStates.FirstOrDefault(s => s.name == name) ?? (selectedState?.name == name ? selectedState : null);
            }
        }

        /// <summary>
        /// The live state replaces the selection.
        /// </summary>
        internal void ResetSelection(SavedState current)
        {
            selectedState = current;
        }

        /// <summary>
        /// Applies the state at that index: at once when secs is 0, else stepped once a second from the current
        /// state over secs seconds. False, with nothing sent, when no state has that index.
        /// </summary>
        internal async Task<bool> Select(int index, int secs)
        {
            SavedState target;
            lock (savedStates)
            {
                if (index < 0 || index >= savedStates.Count)
                {
                    return false;
                }
                target = savedStates[index].DeepCopy();
            }
            StopTransition();
            if (secs <= 0)
            {
                await Apply(target, -1);
                await Finish(target);
                return true;
            }

            var start = new SavedState
            {
                name = SelectedSavedStateName == string.Empty ? "(none)" : SelectedSavedStateName,
                vitalsData = vitalsCont.CurrVitals,
                vitalsOverride = vitalsCont.CurrOverrides,
                ecg = vitalsCont.CurrECG,
                capno = new Capnograph { co2Shape = vitalsCont.CurrCO2Shape },
                toco = vitalsCont.CurrToco,
                fhr = vitalsCont.CurrFhr
            };
            lock (transitionLock)
            {
                transition = new SavedStateTransitionModel(start, target, secs);
                transitionTimer = new System.Timers.Timer(TransitionStepMs) { AutoReset = false };
                transitionTimer.Elapsed += (s, e) => Step(target);
                transitionTimer.Start();
            }
            logger.Info("Transitioning to saved state {0} over {1} s", target.name, secs);
            return true;
        }

        /// <summary>
        /// Stops a running transition where it is.
        /// </summary>
        internal Task CancelTransition()
        {
            StopTransition();
            return Task.FromResult(0);
        }

        private async void Step(SavedState target)
        {
            SavedState state;
            int perc;
            bool finished;
            lock (transitionLock)
            {
                if (transition == null)
                {
                    return;
                }
                transition.IncrementTime(1);
                state = transition.CurrState;
                perc = transition.PercTransitioned;
                finished = transition.TransitionFinished;
            }
            await Apply(state, perc);
            lock (transitionLock)
            {
                if (transition == null)
                {
                    return;
                }
                if (!finished)
                {
                    transitionTimer.Start();
                    return;
                }
                transition = null;
            }
            await Finish(target);
        }

        private async Task Apply(SavedState state, int perc)
        {
            await vitalsCont.SetState(state);
            SavedStateTransitionUIUpdateEvent?.Invoke(this, new SavedStateTransitionArgs(state, perc));
        }

        private async Task Finish(SavedState target)
        {
            selectedState = target;
            await commCont.SetupAndSendJSONMessage(new SavedStateSet { name = target.name });
        }

        private void StopTransition()
        {
            lock (transitionLock)
            {
                transition = null;
                transitionTimer?.Stop();
                transitionTimer?.Dispose();
                transitionTimer = null;
            }
        }

        private bool TrySwap(int index, int other)
        {
            List<string> order;
            lock (savedStates)
            {
                if (index < 0 || other < 0 || index >= savedStates.Count || other >= savedStates.Count)
                {
                    return false;
                }
                var moved = savedStates[index];
                savedStates[index] = savedStates[other];
                savedStates[other] = moved;
                Renumber();
                order = savedStates.Select(s => s.name).ToList();
            }
            _ = commCont.SetupAndSendJSONMessage(new SavedStateListReorder { listReorder = order });
            return true;
        }

        private void Renumber()
        {
            for (int i = 0; i < savedStates.Count; i++)
            {
                savedStates[i].index = i;
            }
        }

        private void HandleSavedStateItem(object sender, SavedStateItemEventArgs e)
        {
            List<SavedState> list;
            var item = e.SavedStateItem;
            lock (savedStates)
            {
                savedStates.RemoveAll(s => s.name == item.name);
                var at = item.index >= 0 && item.index <= savedStates.Count ? item.index : savedStates.Count;
                savedStates.Insert(at, item);
                Renumber();
                list = savedStates.ToList();
            }
            if (selectFirst && selectedState == null)
            {
                selectedState = item;
            }
            SavedStatesListUIUpdateEvent?.Invoke(this, new SavedStateListEventArgs(list));
        }
    }
}
