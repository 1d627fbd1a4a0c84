/*
 * Runs one SpiceUsbredirClient on a dedicated background STA thread, so that every call this class
 * makes into the client happens on that thread. Public methods wrap their work in closures and
 * queue them with Post or PostAsync. The worker loop runs the queued closures, pumps the client
 * with non-blocking PollOnce, and every 500 ms compares GetStatus with the last snapshot to raise
 * StatusChanged. Connection settings come from Vars.Instance: a non-blank spiceVvv goes to Init,
 * otherwise spiceUrl goes to ConnectUri. Auto-connect skips keyboards and mice, found by
 * description keywords and by the VID:PID pairs of local HID devices read through WMI. Dispose
 * ends the loop once the queue is empty and disposes the client on the worker thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Garrovio.Spice;
using Garrovio.Spice.Models;

namespace Garrovio
{
    // ── Worker 线程 + Poll 模式 ──────────────────────────────────────
    //
    // 所有 SPICE / usbredir 操作都在专用 STA worker 线程上执行。
    // 外部调用通过 Post() 投递命令到队列，通过 PostAsync() 获取返回值。
    //
    // Worker 线程循环：
    //   1. 处理命令队列中的操作（Init / Connect / Disconnect 等）
    //   2. 执行 client.PollOnce(false) 推进 SPICE/usbredir 事件循环
    //   3. 周期性调用 GetStatus() 检查状态，有变化时触发 StatusChanged 事件
    //
    // 这种设计的优点：
    //   - 不依赖 Windows 消息循环（消除 WaitForSpiceEvent / WaitForUsbEvent 的依赖）
    //   - 所有 client 操作在同一线程完成（消除锁竞争）
    //
    public sealed class SpiceUsbService : IDisposable
    {
        // Worker
        private Thread _workerThread;
        /// <summary>
        /// Set by Dispose from any thread and read by the worker each pass. The loop also checks
        /// the queue, so setting this flag does not drop commands that are still queued.
        /// </summary>
        private volatile bool _workerCancelled;
        /// <summary>
        /// Any thread may enqueue here, but only the worker thread dequeues, so queued closures run
        /// one at a time in the order they were posted.
        /// </summary>
        private readonly ConcurrentQueue<Action> _commandQueue = new ConcurrentQueue<Action>();
        /// <summary>
        /// Post sets this to wake the worker early from its 10 ms wait. If a signal is missed, the
        /// command still runs on the next pass, at most one timeout later.
        /// </summary>
        private readonly ManualResetEventSlim _commandSignal = new ManualResetEventSlim(false);

        // 唯一的 client 实例，仅 Worker 线程可访问
        private SpiceUsbredirClient _client;

        // 状态（Worker 线程写，UI/其他线程读 —— 读取引用赋值即可，无需锁）
        private volatile SpiceUsbredirStatus _currentStatus;
        /// <summary>
        /// Starts empty. It is set on failures and cleared on successful operations and on client
        /// status callbacks.
        /// </summary>
        private volatile string _lastErrorMessage = string.Empty;
        // 上次检测到的状态，用于变化追踪和日志
        private SpiceUsbredirStatus _prevStatus;

        // ── 事件 ───────────────────────────────────────────────────────
        public event EventHandler StatusChanged;

        // ── 公开属性 ───────────────────────────────────────────────────
        public bool IsConfigured
        {
            // Either setting is enough. Having a VVV file or a URL only makes the service try to
            // connect; it does not mean a connection exists.
            get { return !string.IsNullOrWhiteSpace(Vars.Instance.spiceVvv) || !string.IsNullOrWhiteSpace(Vars.Instance.spiceUrl); }
        }

        public bool IsConnected
        {
            // The null check is needed because _currentStatus is overwritten with whatever
            // GetStatus returns.
            get { return _currentStatus != null && _currentStatus.SpiceConnected; }
        }

        public string LastErrorMessage
        {
            get { return _lastErrorMessage; }
        }

        public SpiceUsbredirStatus CurrentStatus
        {
            get { return _currentStatus; }
        }

        public SpiceUsbService()
        {
            // Starts with a disconnected, zero-channel status and an empty device array, so
            // CurrentStatus has a value before any client exists.
            _currentStatus = new SpiceUsbredirStatus(false, string.Empty, 0, 0, 0, 0, new UsbDeviceInfo[0]);
            // The worker starts inside the constructor, so each instance owns a running thread
            // until Dispose.
            StartWorker();
        }

        // ══════════════════════════════════════════════════════════════
        //  Worker 线程管理
        // ══════════════════════════════════════════════════════════════

        private void StartWorker()
        {
            _workerCancelled = false;
            _workerThread = new Thread(WorkerLoop)
            {
                IsBackground = true,
                Name = "SpiceUsbWorker"
            };
            // The apartment state can only be set before Start, which is why it comes first.
            _workerThread.SetApartmentState(ApartmentState.STA);
            _workerThread.Start();
        }

        private void WorkerLoop()
        {
            Config.logging("[SPICE] Worker 线程已启动");

            // MinValue makes the first pass that has a client check the status at once instead of
            // waiting 500 ms.
            DateTime lastStatusCheck = DateTime.MinValue;
            TimeSpan statusInterval = TimeSpan.FromMilliseconds(500);

            // After Dispose the loop goes on until the queue is empty, so no queued task is left
            // without a result.
            while (!_workerCancelled || !_commandQueue.IsEmpty)
            {
                // 1. 处理命令队列
                Action action;
                // All pending commands are drained before polling. A command that throws is logged
                // here and does not stop the commands after it.
                while (_commandQueue.TryDequeue(out action))
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        Config.logging("[SPICE] Worker 命令异常: " + ex);
                    }
                }

                // 2. 推进 SPICE/usbredir 事件循环（消费 I/O，派发回调）
                if (_client != null)
                {
                    try
                    {
                        // The cap of 100 pumps per pass stops a busy connection from starving the
                        // command queue. PollOnce returning false ends the pumping early.
                        int pollMax = 100;
                        while (pollMax-- > 0 && _client.PollOnce(false))
                        {
                            // keep pumping until nothing more to do
                        }
                    }
                    catch (Exception ex)
                    {
                        Config.logging("[SPICE] PollOnce 异常: " + ex.Message);
                    }
                }

                // 3. 周期性刷新状态，检测设备变化后触发事件
                if (_client != null && DateTime.UtcNow - lastStatusCheck >= statusInterval)
                {
                    lastStatusCheck = DateTime.UtcNow;
                    try
                    {
                        var status = _client.GetStatus();
                        // With _prevStatus still null, HasStatusChanged returns true, so the first
                        // status read always publishes. After that, only a changed status raises
                        // the event.
                        if (status != null && HasStatusChanged(_prevStatus, status))
                        {
                            LogStatusChange(_prevStatus, status);
                            _prevStatus = status;
                            // The status is written to the volatile field after _prevStatus, so
                            // readers on other threads see the new value as a single reference
                            // swap.
                            _currentStatus = status;
                            NotifyStatusChanged();
                        }
                    }
                    catch (Exception ex)
                    {
                        Config.logging("[SPICE] 周期刷新状态异常: " + ex.Message);
                    }
                }

                // 4. 等待新命令或下次 poll 间隔（10ms）
                _commandSignal.Wait(10);
                // The reset comes after the wait so that the next pass waits again, unless a new
                // Post sets the signal.
                _commandSignal.Reset();
            }

            // Worker 退出前清理
            if (_client != null)
            {
                try
                {
                    // Unsubscribing before Dispose keeps a callback that arrives during teardown
                    // from reaching this service.
                    _client.StatusUpdated -= ClientOnStatusUpdated;
                    _client.Dispose();
                }
                catch (Exception ex)
                {
                    Config.logging("[SPICE] 清理 client 异常: " + ex.Message);
                }
                // This cleanup runs on the worker itself, so disposing the client never races with
                // a PollOnce call.
                _client = null;
            }

            Config.logging("[SPICE] Worker 线程已退出");
        }

        // ── 投递命令（不等待） ──
        private void Post(Action action)
        {
            // The closure is queued before the signal is set, so by the time the worker wakes, the
            // command is already visible.
            _commandQueue.Enqueue(action);
            // Setting an event that is already set has no effect, so several Posts in a row wake
            // the worker only once.
            _commandSignal.Set();
        }

        // ── 投递命令并等待返回值 ──
        private Task<T> PostAsync<T>(Func<T> func)
        {
            // The source is created with default options, so code awaiting the task may continue
            // inline on the worker thread when SetResult runs.
            var tcs = new TaskCompletionSource<T>();
            Post(() =>
            {
                try
                {
                    // Exceptions from func go into the task instead of reaching the worker's
                    // catch, so the caller sees the failure when it awaits.
                    var result = func();
                    tcs.SetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            return tcs.Task;
        }

        // ── 投递命令并等待无返回值 ──
        private Task PostAsync(Action action)
        {
            // There is no non-generic TaskCompletionSource here, so an object source completed
            // with null stands in for a Task that carries no result.
            var tcs = new TaskCompletionSource<object>();
            Post(() =>
            {
                try
                {
                    action();
                    tcs.SetResult(null);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            return tcs.Task;
        }

        // ══════════════════════════════════════════════════════════════
        //  公开 API（线程安全，从任意线程调用）
        // ══════════════════════════════════════════════════════════════

        /// <summary>
        /// 初始化 SPICE USB 连接。
        /// </summary>
        public Task InitializeAsync()
        {
            // When neither setting is present, subscribers are still notified, and an
            // already-completed task is returned without queuing anything.
            if (!IsConfigured)
            {
                Config.logging("SpiceUsbService: SPICE USB not configured. spiceUrl/spiceVvv are both empty.");
                NotifyStatusChanged();
                // Task.FromResult(0) is used only as a completed Task.
                return Task.FromResult(0);
            }

            Config.logging(string.Format(
                "SpiceUsbService: initializing. useVvv={0}, spiceUrl={1}",
                !string.IsNullOrWhiteSpace(Vars.Instance.spiceVvv),
                Vars.Instance.spiceUrl));

            // The Task<bool> is returned as a plain Task, so callers of InitializeAsync cannot see
            // whether the connection succeeded.
            return EnsureConnectedInternalAsync();
        }

        /// <summary>
        /// 确保连接，launcher 调用。
        /// </summary>
        public Task<bool> EnsureConnectedAsync()
        {
            return EnsureConnectedInternalAsync();
        }

        private Task<bool> EnsureConnectedInternalAsync()
        {
            // Every call queues a new check. Concurrent callers are handled one after another on
            // the worker, and only the first creates a client.
            return PostAsync(() =>
            {
                // 如果当前没有 client，创建一个新的
                if (_client != null)
                {
                    // A client that is already connected is reused as it is. No new handshake is
                    // made.
                    if (_client.IsConnected)
                    {
                        return true;
                    }

                    // The session has dropped: the stale client is released and a new one is
                    // created below. A failed init leaves _client null, so the next call tries
                    // again from scratch.
                    _client.StatusUpdated -= ClientOnStatusUpdated;
                    // After this, _client is null, so if creating the new client fails, the next
                    // call starts again from scratch.
                    _client.Dispose();
                    _client = null;
                }

                try
                {
                    var client = new SpiceUsbredirClient(false);
                    bool ok = !string.IsNullOrWhiteSpace(Vars.Instance.spiceVvv)
                        ? client.Init(Vars.Instance.spiceVvv)
                        : client.ConnectUri(Vars.Instance.spiceUrl);

                    if (!ok)
                    {
                        // The failed client is disposed and never stored. The client's own error
                        // message is preferred over the generic text.
                        _lastErrorMessage = client.LastErrorMessage ?? "SPICE USB initialization failed.";
                        Config.logging("SpiceUsbService: initialize failed. " + _lastErrorMessage);
                        client.Dispose();
                        NotifyStatusChanged();
                        return false;
                    }

                    Config.logging("SpiceUsbService: initialize succeeded.");

                    // 注册 client 的状态回调
                    client.StatusUpdated += ClientOnStatusUpdated;
                    // The client is stored before the handshake wait, so later commands and the
                    // loop's polling use it even if the wait times out.
                    _client = client;

                    // 等待 SPICE/usbredir 握手完成（最多 1.5 秒）
                    // PollOnce(false) 在非阻塞模式下应该立即推进一次事件循环，
                    // 完成后客户端会 fire StatusUpdated 回调，我们据此检测成功。
                    DateTime waitStart = DateTime.UtcNow;
                    // For up to 1.5 s the worker pumps and checks the status every 10 ms. During
                    // this time, other queued commands wait.
                    while ((DateTime.UtcNow - waitStart).TotalMilliseconds < 1500)
                    {
                        try
                        {
                            int pollMax = 100;
                            while (pollMax-- > 0 && client.PollOnce(false))
                            {
                                // 继续抽取
                            }
                        }
                        catch { }
                        // The sleep gives the connection time to make progress between bursts of
                        // non-blocking polls.
                        Thread.Sleep(10);
                        try
                        {
                            var status = client.GetStatus();
                            // Leaving the loop early only shortens the wait. A timeout is not
                            // treated as a failure.
                            if (status != null && status.SpiceConnected)
                            {
                                Config.logging("[SPICE] 握手完成，SpiceConnected=true");
                                break;
                            }
                        }
                        catch { }
                    }

                    // The method returns true once Init or ConnectUri succeeds, whether or not
                    // SpiceConnected became true within the 1.5 s.
                    NotifyStatusChanged();
                    return true;
                }
                catch (Exception ex)
                {
                    _lastErrorMessage = ex.Message;
                    Config.logging("SpiceUsbService: exception during initialize. " + ex);
                    NotifyStatusChanged();
                    return false;
                }
            });
        }

        /// <summary>
        /// 主动刷新状态。
        /// </summary>
        public Task RefreshStatusAsync()
        {
            return PostAsync(() =>
            {
                if (_client == null)
                {
                    return;
                }
                try
                {
                    // The error is cleared only when GetStatus succeeds. On failure, the previous
                    // _currentStatus is kept.
                    _currentStatus = _client.GetStatus();
                    _lastErrorMessage = string.Empty;
                }
                catch (Exception ex)
                {
                    _lastErrorMessage = ex.Message;
                    Config.logging("SpiceUsbService: refresh status failed. " + ex);
                }
                // Subscribers are notified in both cases, so they can read the new status or the
                // error.
                NotifyStatusChanged();
            });
        }

        /// <summary>
        /// 连接指定 USB 设备。
        /// </summary>
        public async Task<bool> ConnectDeviceAsync(string deviceId)
        {
            Config.logging(string.Format("SpiceUsbService: ConnectDevice requested. deviceId={0}", deviceId));

            // The ensure step and the device action are two separately queued commands. Another
            // queued command may run between them, which is why the action checks _client again.
            if (!await EnsureConnectedInternalAsync().ConfigureAwait(false))
            {
                Config.logging("SpiceUsbService: ConnectDevice aborted - SPICE not connected.");
                return false;
            }

            return await PostAsync(() =>
            {
                if (_client == null)
                {
                    return false;
                }

                bool result = _client.ConnectDevice(deviceId);
                // On success the error is cleared. On failure, the client's message is used, or a
                // fixed text if that message is null.
                _lastErrorMessage = result ? string.Empty : (_client.LastErrorMessage ?? "USB device connect failed");
                Config.logging(string.Format(
                    "SpiceUsbService: ConnectDevice native returned {0}. error={1}",
                    result, _lastErrorMessage));

                try
                {
                    // _prevStatus is not updated here, so the loop's next periodic check may see a
                    // change and raise StatusChanged a second time.
                    _currentStatus = _client.GetStatus();
                }
                catch (Exception ex)
                {
                    _lastErrorMessage = ex.Message;
                    Config.logging("SpiceUsbService: status probe after connect-device failed. " + ex);
                }

                NotifyStatusChanged();
                return result;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// 断开指定 USB 设备。
        /// </summary>
        public async Task<bool> DisconnectDeviceAsync(string deviceId)
        {
            Config.logging(string.Format("SpiceUsbService: DisconnectDevice requested. deviceId={0}", deviceId));

            if (!await EnsureConnectedInternalAsync().ConfigureAwait(false))
            {
                Config.logging("SpiceUsbService: DisconnectDevice aborted - SPICE not connected.");
                return false;
            }

            return await PostAsync(() =>
            {
                if (_client == null)
                {
                    return false;
                }

                // This mirrors ConnectDeviceAsync: a connected session is ensured first, then the
                // native call is made and a fresh status is published.
                bool result = _client.DisconnectDevice(deviceId);
                _lastErrorMessage = result ? string.Empty : (_client.LastErrorMessage ?? "USB device disconnect failed");
                Config.logging(string.Format(
                    "SpiceUsbService: DisconnectDevice native returned {0}. error={1}",
                    result, _lastErrorMessage));

                try
                {
                    // _currentStatus is refreshed right away so the notification below already
                    // shows the device as detached.
                    _currentStatus = _client.GetStatus();
                }
                catch (Exception ex)
                {
                    _lastErrorMessage = ex.Message;
                    Config.logging("SpiceUsbService: status probe after disconnect-device failed. " + ex);
                }

                NotifyStatusChanged();
                return result;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// 自动连接非键盘/鼠标的 USB 设备。
        /// </summary>
        public async Task AutoConnectDevicesAsync()
        {
            if (!await EnsureConnectedInternalAsync().ConfigureAwait(false))
            {
                Config.logging("SpiceUsbService: AutoConnect aborted - SPICE not connected.");
                return;
            }

            await PostAsync(() =>
            {
                if (_client == null)
                {
                    Config.logging("SpiceUsbService: AutoConnect aborted - no client.");
                    return;
                }

                try
                {
                    // A fresh status is read so that candidates and channel counts reflect the
                    // device list at this moment, not the last periodic check.
                    _currentStatus = _client.GetStatus();
                }
                catch (Exception ex)
                {
                    Config.logging("SpiceUsbService: AutoConnect refresh failed. " + ex.Message);
                    return;
                }

                // A null status or one that is not SPICE-connected ends the work here without
                // raising StatusChanged.
                if (_currentStatus == null || !_currentStatus.SpiceConnected)
                {
                    Config.logging("SpiceUsbService: AutoConnect aborted - SPICE status not ready.");
                    return;
                }

                // 获取本机 HID 键盘/鼠标的 VID:PID 集合
                var hidSet = GetHidVidPidSet();

                // Only devices that are not yet connected and are not keyboards or mice are kept.
                // They are sorted case-insensitively by description, or by Id when the description
                // is blank.
                List<UsbDeviceInfo> candidates = _currentStatus.Devices
                    .Where(d => !d.IsConnected && !IsKeyboardOrMouseDevice(d, hidSet))
                    .OrderBy(d => string.IsNullOrWhiteSpace(d.Description) ? d.Id : d.Description, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                Config.logging(string.Format(
                    "SpiceUsbService: AutoConnect - {0} candidates, {1} available channels.",
                    candidates.Count, _currentStatus.UsbAvailableChannels));

                // Channels are counted down only on success. For example, with 2 channels and 3
                // candidates where the second fails: 2→1, fail stays 1, third 1→0, and the loop
                // stops.
                int remaining = _currentStatus.UsbAvailableChannels;
                foreach (UsbDeviceInfo device in candidates)
                {
                    if (remaining <= 0)
                    {
                        Config.logging("SpiceUsbService: AutoConnect stopped - no available channels.");
                        break;
                    }

                    Config.logging(string.Format(
                        "SpiceUsbService: AutoConnect connecting {0} ({1})",
                        device.Description, device.Id));

                    // A failed connect is logged and the loop moves on to the next candidate
                    // without using up a channel.
                    if (_client.ConnectDevice(device.Id))
                    {
                        remaining--;
                        Config.logging(string.Format("SpiceUsbService: AutoConnect success. remaining channels={0}", remaining));
                    }
                    else
                    {
                        Config.logging(string.Format(
                            "SpiceUsbService: AutoConnect failed for {0}. error={1}",
                            device.Id, _client.LastErrorMessage));
                    }

                    // 推进一次事件循环
                    try { _client.PollOnce(false); } catch { }
                }

                try
                {
                    // If this final read throws, the status read at the start stays in place.
                    _currentStatus = _client.GetStatus();
                }
                catch { }

                // Subscribers are always notified once at the end, whether or not any device
                // connected.
                NotifyStatusChanged();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// 不再需要手动泵消息循环，Worker 线程自动处理。
        /// </summary>
        public void PumpEvents()
        {
        }

        public void Dispose()
        {
            // The flag is set before the signal so the woken worker sees the cancellation right
            // after draining the queue.
            _workerCancelled = true;
            _commandSignal.Set();

            if (_workerThread != null && _workerThread.IsAlive)
            {
                // Waits up to 3 seconds for the worker to drain pending commands and dispose the
                // client.
                _workerThread.Join(3000);
            }

            _workerThread = null;
            _commandSignal.Dispose();
        }

        // ── 内部事件处理 ──────────────────────────────────────────────
        private void ClientOnStatusUpdated(SpiceUsbredirStatus status)
        {
            // Unlike the periodic check, this records every callback status without comparing,
            // clears the error, and notifies.
            LogStatusChange(_prevStatus, status);
            _prevStatus = status;
            _currentStatus = status;
            _lastErrorMessage = string.Empty;
            NotifyStatusChanged();
        }

        // ── 状态变化检测 ──────────────────────────────────────────────
        private static bool HasStatusChanged(SpiceUsbredirStatus prev, SpiceUsbredirStatus curr)
        {
            // A missing snapshot counts as a change, so the first comparison always reports one.
            if (prev == null || curr == null) return true;
            if (prev.SpiceConnected != curr.SpiceConnected) return true;
            if (prev.UsbAvailableChannels != curr.UsbAvailableChannels) return true;
            if (prev.UsbMaxChannels != curr.UsbMaxChannels) return true;
            if (prev.UsbConnectedDevices != curr.UsbConnectedDevices) return true;
            if (prev.UsbTotalDevices != curr.UsbTotalDevices) return true;
            // Devices are compared by position. For example, [A,B] followed by [B,A] counts as a
            // change because the Id at index 0 differs.
            if (prev.Devices.Count != curr.Devices.Count) return true;
            for (int i = 0; i < curr.Devices.Count; i++)
            {
                if (prev.Devices[i].IsConnected != curr.Devices[i].IsConnected) return true;
                if (prev.Devices[i].Id != curr.Devices[i].Id) return true;
            }
            return false;
        }

        /// <summary>
        /// Only logs; it changes no state. A null prev logs everything as new.
        /// </summary>
        private static void LogStatusChange(SpiceUsbredirStatus prev, SpiceUsbredirStatus curr)
        {
            if (curr == null) return;

            if (prev == null || prev.SpiceConnected != curr.SpiceConnected)
            {
                Config.logging(string.Format(
                    "[SPICE] 连接状态变化: {0} -> {1}",
                    prev != null ? prev.SpiceConnected.ToString() : "null",
                    curr.SpiceConnected));
            }

            if (prev == null || prev.UsbAvailableChannels != curr.UsbAvailableChannels
                || prev.UsbMaxChannels != curr.UsbMaxChannels)
            {
                Config.logging(string.Format(
                    "[SPICE] 通道变化: available={0}/{1}, connected={2}, total={3}",
                    curr.UsbAvailableChannels, curr.UsbMaxChannels,
                    curr.UsbConnectedDevices, curr.UsbTotalDevices));
            }

            // When the device count changes, every current device is listed instead of matching
            // devices by position.
            if (prev == null || prev.Devices.Count != curr.Devices.Count)
            {
                Config.logging(string.Format(
                    "[SPICE] 设备数变化: {0} -> {1}",
                    prev != null ? prev.Devices.Count.ToString() : "0",
                    curr.Devices.Count));
                foreach (UsbDeviceInfo dev in curr.Devices)
                {
                    Config.logging(string.Format(
                        "[SPICE]   设备: {0} ({1}) VID={2:X4} PID={3:X4} connected={4}",
                        dev.Description, dev.Id, dev.VendorId, dev.ProductId, dev.IsConnected));
                }
            }
            else
            {
                // per-device 状态变化检查
                for (int i = 0; i < curr.Devices.Count; i++)
                {
                    // The index guard keeps this safe, though the counts are equal in this branch.
                    if (i < prev.Devices.Count && prev.Devices[i].IsConnected != curr.Devices[i].IsConnected)
                    {
                        Config.logging(string.Format(
                            "[SPICE] 设备状态变化: {0} ({1}) connected: {2} -> {3}",
                            curr.Devices[i].Description, curr.Devices[i].Id,
                            prev.Devices[i].IsConnected, curr.Devices[i].IsConnected));
                    }
                }
            }
        }

        // ── 自动连接辅助方法 ──────────────────────────────────────────

        /// <summary>
        /// 判断设备是否为键盘/鼠标。
        /// 优先按 description 匹配关键字（KEYBOARD / MOUSE / TOUCHPAD），
        /// 再用 WMI 枚举的本机 HID VID:PID 集合兜底。
        /// </summary>
        private static bool IsKeyboardOrMouseDevice(UsbDeviceInfo device, HashSet<string> hidSet)
        {
            // 1. description 关键字匹配
            if (!string.IsNullOrWhiteSpace(device.Description))
            {
                // Uppercasing both sides makes the keyword match case-insensitive, so "USB Mouse"
                // matches "MOUSE".
                string upper = device.Description.ToUpperInvariant();
                if (upper.Contains("KEYBOARD") ||
                    upper.Contains("MOUSE") ||
                    upper.Contains("TOUCHPAD"))
                {
                    return true;
                }
            }

            // 2. VID:PID 匹配本机 HID 设备集合
            string key = string.Format("{0:X4}:{1:X4}", device.VendorId, device.ProductId);
            // The key uses uppercase four-digit hex, such as VendorId 0x46D with ProductId 0xC077
            // giving "046D:C077". The set ignores case, so hex read from WMI matches whatever its
            // case.
            return hidSet.Contains(key);
        }

        /// <summary>
        /// 查询本机 PnP HID 设备（Keyboard / Mouse 类）的 VID:PID 集合。
        /// </summary>
        private static HashSet<string> GetHidVidPidSet()
        {
            // The set uses case-insensitive comparison because the hex digits are copied from
            // DeviceID text as they appear.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Only PnP entities whose class is Keyboard or Mouse are queried, and only their
                // DeviceID is read.
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT DeviceID FROM Win32_PnPEntity WHERE PNPClass = 'Keyboard' OR PNPClass = 'Mouse'"))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject obj in results)
                    {
                        // The object and the collection hold COM resources, released here.
                        using (obj)
                        {
                            string deviceId = obj["DeviceID"] as string;
                            if (!string.IsNullOrEmpty(deviceId))
                            {
                                // DeviceID 格式示例：HID\VID_046D&PID_C077&MI_01\8&...
                                var m = Regex.Match(deviceId, @"VID_([0-9A-Fa-f]{4})&PID_([0-9A-Fa-f]{4})");
                                // IDs without a VID_/PID_ pair, such as non-USB devices, are
                                // skipped.
                                if (m.Success)
                                {
                                    // Stored as "VVVV:PPPP" to match the key built in
                                    // IsKeyboardOrMouseDevice.
                                    set.Add(m.Groups[1].Value + ":" + m.Groups[2].Value);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure, the empty set means only the description keywords filter candidates.
                Config.logging("[AutoConnect] WMI query failed: " + ex.Message);
            }
            return set;
        }

        // ── 触发事件 ──────────────────────────────────────────────────
        private void NotifyStatusChanged()
        {
            // Copying the delegate to a local means a subscriber removed on another thread cannot
            // make the invocation hit null.
            var handler = StatusChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Carries a device Id and whether the device should be connected or disconnected. A null Id
    /// becomes an empty string.
    /// </summary>
    public sealed class UsbDeviceToggleRequestedEventArgs : EventArgs
    {
        public UsbDeviceToggleRequestedEventArgs(string deviceId, bool connect)
        {
            DeviceId = deviceId ?? string.Empty;
            Connect = connect;
        }

        public string DeviceId { get; private set; }
        public bool Connect { get; private set; }
    }
}
