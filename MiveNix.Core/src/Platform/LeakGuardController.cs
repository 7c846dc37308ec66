using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using MiveNix.Core;

namespace MiveNix.Core.Platform;

/// <summary>
/// Life cycle of the kill switch. It closes the internet ahead of the tunnel and binds the
/// filters to the tunnel's adapter once that adapter appears. It can also step aside for a
/// while when the network has to be reached directly, e.g. for a portal login.
/// </summary>
public sealed class LeakGuardController : IDisposable
{
    /// <summary>How long to wait for the adapter before letting the tunnel through by its address.</summary>
    private const int BindTimeoutMs = 8_000;
    /// <summary>How often the adapter is looked for while waiting.</summary>
    private const int PollMs = 250;
    /// <summary>How often the watch checks whether the tunnel's adapter has changed.</summary>
    private const int WatchMs = 1_000;

    /// <summary>How long a pause holds. It ends by itself, so forgetting it never leaves an outage.</summary>
    public const int PauseSeconds = 60;

    private readonly LeakGuard systemGuard;
    private readonly Func<IReadOnlyList<string>> executables;
    private readonly Func<bool> allowLan;
    private readonly Action<string> log;

    // Timers: the watch that keeps the filters bound to the adapter, and the countdown of a
    // pause that ends by itself. Both are stopped in Dispose().
    private readonly object gate = new();
    private System.Threading.Timer? resume;
    private System.Threading.Timer? watch;
    private ulong luid;
    private bool tunnelByAddress;
    private IReadOnlyList<IPAddress>? icmp;
    private GuardState state = GuardState.Off;

    public LeakGuardController(Func<IReadOnlyList<string>> exes, Func<bool> allowLan, Action<string> log,
        LeakGuard? guard = null)
    {
        executables = exes;
        this.allowLan = allowLan;
        this.log = log;
        // When no guard is injected, the controller builds its own, not dynamic: its filters stay
        // in the system until released, so a crash keeps the internet closed.
        systemGuard = guard ?? new LeakGuard(log, false);
    }

    /// <summary>What the switch stands on now.</summary>
    public GuardState State { get => state; private set => state = value; }

    /// <summary>Fires under the lock whenever the state changes. Interface, tray, diagnostics.</summary>
    public event Action<GuardState>? StateChanged;

    /// <summary>Whether the process may manage the filters, i.e. runs elevated.</summary>
    public static bool Available => LeakGuard.IsElevated();

    /// <summary>Whether our filters are in the system now, regardless of this agent's state.</summary>
    public bool IsActiveInSystem()
    {
        // Any error while querying counts as inactive.
        try { return systemGuard.IsActive(); }
        catch { return false; }
    }

    /// <summary>
    /// Takes over filters left by a previous launch while the switch stands on `Off`: the
    /// internet stays closed until the tunnel is up.
    /// </summary>
    public void Adopt()
    {
        lock (gate)
        {
            // Do not override an answer already given — the main flow has reached the tunnel and
            // set the binding. Adopt is only for the first moment, when no one knows yet.
            if (State != GuardState.Off) { return; }
            // Adopt places no rules of its own. It relies on the filters already present in the
            // system and only starts the watch, which applies rules once an adapter shows up.
            luid = 0;
            tunnelByAddress = false;
            log("защита от утечек: найдены фильтры прошлого запуска, оставлены до подключения");
            Transition(GuardState.Sealed);
            EnsureWatched();
        }
    }

    /// <summary>
    /// Closes the internet at the moment of the connect, before the handshake.
    /// </summary>
    /// <returns>`true` if the internet is closed ahead of the tunnel, `false` if the filters could not be placed.</returns>
    public bool Engage()
    {
        lock (gate)
        {
            CancelResume();
            luid = 0;
            tunnelByAddress = false;
            // On failure, Apply has already moved the state to Off, so no watch is started.
            bool closed = Apply(GuardState.Sealed);
            if (closed) { EnsureWatched(); }
            return closed;
        }
    }

    /// <summary>
    /// The hook of the handshake path: the tunnel is up. After locking, traffic proceeds only
    /// through it.
    /// </summary>
    public void TunnelUp()
    {
        // This read is outside the lock, so it can be stale. It only spares the adapter wait when
        // the switch is already off, and the state is checked again under the lock below.
        if (State == GuardState.Off) { return; }
        // Find the adapter before taking the lock: the search waits for the OS for seconds, and
        // holding the lock for that long would freeze Pause/Release that the user just pressed.
        ulong found = BindTunnel();
        lock (gate)
        {
            // Between the capture and taking the lock, Pause or Release could get in. The adapter
            // is captured for nothing then, and re-locking in behind a pause would silently cancel it.
            if (State == GuardState.Off || State == GuardState.Paused) { return; }
            luid = found;
            // Without the adapter the tunnel is let through by its address; the watch rebinds
            // the filters once the adapter appears.
            tunnelByAddress = found == 0;
            if (found == 0)
            {
                // 8000 / 1000 gives the 8 seconds shown in the log.
                log($"защита от утечек: адаптер MiveNix не найден за {BindTimeoutMs / 1000} с, туннель пропускается по адресу");
            }
            Apply(GuardState.Armed);
        }
    }

    /// <summary>
    /// Removes the filters and stops holding the way to the tunnel shut. Tunnel down, app closed
    /// — shut off means an internet that works.
    /// </summary>
    public void Release()
    {
        lock (gate)
        {
            CancelResume();
            StopWatching();
            luid = 0;
            tunnelByAddress = false;
            // Clearing the pass here turns any IcmpScope still open into a no-op when it is
            // disposed.
            icmp = null;

            try
            {
                // The state becomes Off even if removal throws. The error is only logged.
                systemGuard.Release();
            }
            catch (Exception e)
            {
                log($"защита от утечек: не удалось снять фильтры: {e.Message}");
            }

            Transition(GuardState.Off);
        }
    }

    /// <summary>
    /// Yields the way for a short while, e.g. for a portal login. The filters come back by
    /// themselves when the time is up.
    /// </summary>
    public void Pause(int seconds = PauseSeconds)
    {
        lock (gate)
        {
            if (State is GuardState.Off or GuardState.Paused) { return; }

            // If the removal fails, nothing is promised and the pause does not begin: the
            // countdown only starts once the network is open.
            try
            {
                systemGuard.Release();
            }
            catch (Exception e)
            {
                log($"защита от утечек: пауза не удалась: {e.Message}");
                return;
            }

            log($"защита от утечек: снята на {seconds} с (вход в сеть по порталу)");
            // The watch is stopped during the pause so that no tick re-applies filters while the
            // network is meant to be open.
            StopWatching();
            Transition(GuardState.Paused);
            // An earlier countdown is dropped first so that two pause timers never race to resume.
            CancelResume();
            // A single shot with no period. For 60 seconds it fires after 60000 ms and calls
            // Resume on a pool thread, which takes the lock itself.
            resume = new System.Threading.Timer(_ => Resume(), null, seconds * 1000, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Ends the pause: the filters are back, bound to the tunnel's adapter if it is present,
    /// otherwise the internet stays closed until it appears.
    /// </summary>
    public void Resume()
    {
        lock (gate)
        {
            // The countdown is disposed whether Resume came from the timer or from a direct call,
            // so a manual resume is not followed by a second one.
            CancelResume();
            if (State != GuardState.Paused) { return; }

            log("защита от утечек: пауза закончилась, фильтры возвращены");
            luid = LeakGuard.TunnelLuid("MiveNix");
            tunnelByAddress = false;
            // With no adapter present, the state falls back to Sealed rather than Armed. The watch
            // moves it to Armed once the adapter appears.
            if (Apply(luid != 0 ? GuardState.Armed : GuardState.Sealed))
            {
                EnsureWatched();
            }
        }
    }

    /// <summary>
    /// Lets ICMP through to the given addresses while they are being probed. Disposing the
    /// returned scope closes the pass again; `null` means nothing was opened.
    /// </summary>
    public IDisposable? OpenIcmp(IReadOnlyList<IPAddress> to)
    {
        lock (gate)
        {
            // In Off and Paused the network is open anyway, so there is nothing to loosen.
            if (State is not (GuardState.Armed or GuardState.Sealed) || to.Count == 0) { return null; }
            icmp = to;
            log($"защита от утечек: ICMP пропускается к {to.Count} адресам на время разведки");
            // If Apply fails, the state is already Off and no scope is handed out, so the caller
            // has nothing to dispose.
            if (!Apply(State)) { return null; }
        }
        return new IcmpScope(this);
    }

    /// <summary>
    /// Re-applies the rules for the current state, e.g. after the network or the settings changed.
    /// </summary>
    public void Refresh()
    {
        lock (gate)
        {
            if (State is GuardState.Off or GuardState.Paused) { return; }
            Apply(State);
        }
    }

    public void Dispose()
    {
        // Timers are stopped under the lock so that no tick or resume starts a new Apply. The
        // guard itself is disposed outside the lock.
        lock (gate) { CancelResume(); StopWatching(); }
        systemGuard.Dispose();
    }

    // ---------------------------------------------------------------- internal logic

    /// <summary>
    /// Pushes the rule set to the filter. Always called under the lock; `false` means the rules
    /// were refused: the watch stops and the state drops to Off.
    /// </summary>
    private bool Apply(GuardState target)
    {
        try
        {
            systemGuard.Apply(new GuardRules(
                executables(), 
                allowLan(), 
                luid, 
                tunnelByAddress, 
                null, 
                icmp));

            Transition(target);
            return true;
        }
        catch (Exception e)
        {
            log($"защита от утечек: не встала: {e.Message}");
            StopWatching();
            Transition(GuardState.Off);
            return false;
        }
    }

    private void Transition(GuardState to)
    {
        // Repeating the same state neither logs nor fires StateChanged, so re-applying rules in
        // place stays silent.
        if (state == to) { return; }
        state = to;
        log($"защита от утечек: {to switch { GuardState.Sealed => "закрыто, ждём туннель", GuardState.Armed => "туннель под защитой", GuardState.Paused => "снята на время", _ => "выключена" }}");
        StateChanged?.Invoke(to);
    }

    /// <summary>Waits up to <see cref="BindTimeoutMs"/> for the tunnel's adapter; 0 if it did not appear.</summary>
    private static ulong BindTunnel()
    {
        int deadline = Environment.TickCount + BindTimeoutMs;
        while (true)
        {
            ulong found = LeakGuard.TunnelLuid("MiveNix");
            if (found != 0) { return found; }
            // Subtracting the deadline instead of comparing the two values directly keeps the test
            // right when Environment.TickCount wraps past int.MaxValue. With BindTimeoutMs at
            // 8000, the loop gives up after about 32 polls of 250 ms each.
            if (Environment.TickCount - deadline >= 0) { return 0; }
            Thread.Sleep(PollMs);
        }
    }

    /// <summary>Watches the adapter's reappearance, does nothing on `Paused` and `Off`.</summary>
    private void EnsureWatched()
    {
        // At most one watch timer exists. Calling this again while it runs adds nothing.
        watch ??= new System.Threading.Timer(_ => tick(), null, WatchMs, WatchMs);

        void tick()
        {
            lock (gate)
            {
                // The timer callback may still run after StopWatching or a pause, so the state is
                // checked again under the lock before anything is touched.
                if (state is not (GuardState.Sealed or GuardState.Armed)) { return; }

                var now = LeakGuard.TunnelLuid("MiveNix");
                // An unchanged adapter needs no rebinding. This also covers 0 == 0 while sealed
                // with no adapter and no address pass.
                if (now == luid) { return; }

                // No adapter, and the tunnel is already let through by its address: nothing to rebind.
                if (now == 0 && tunnelByAddress) { return; }

                log(now == 0
                    ? "защита от утечек: адаптер туннеля пропал, интернет закрыт"
                    : "защита от утечек: адаптер туннеля появился или пересоздан, фильтры перестроены");

                luid = now;
                tunnelByAddress = false;
                // If Apply fails, it stops this watch and drops the state to Off, so the tick ends
                // the watch itself.
                Apply(now != 0 ? GuardState.Armed : GuardState.Sealed);
            }
        }
    }

    private void StopWatching()
    {
        watch?.Dispose();
        watch = null;
    }

    /// <summary>Holds an ICMP pass open; disposing it closes the pass, once.</summary>
    private sealed class IcmpScope : IDisposable
    {
        private LeakGuardController? controller;

        public IcmpScope(LeakGuardController controller) => this.controller = controller;

        public void Dispose()
        {
            // Only the first Dispose gets the controller back. Later or concurrent calls see null
            // and return, so the pass is closed only once.
            var owner = Interlocked.Exchange(ref controller, null);
            if (owner is null) { return; }
            lock (owner.gate)
            {
                // A null here means Release already cleared the pass. In that case the filters are
                // not re-applied from this scope.
                if (owner.icmp is null) { return; }
                owner.icmp = null;
                owner.log("защита от утечек: разведка закончилась, ICMP снова закрыт");
                // Rules are re-applied only while filters are in force. In Off or Paused nothing
                // is pushed, so a late dispose cannot bring the filters back during a pause.
                if (owner.State is GuardState.Armed or GuardState.Sealed) { owner.Apply(owner.State); }
            }
        }
    }

    private void CancelResume()
    {
        resume?.Dispose();
        resume = null;
    }
}
