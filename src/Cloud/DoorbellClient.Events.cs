using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

using Welneza.PrintAgent.Contracts;

namespace Welneza.PrintAgent.Core.Cloud;

public sealed partial class DoorbellClient {
  /// <summary>
  /// Last-event types that announce a new order worth the user's attention.
  /// </summary>
  private static readonly string[] AttentionTypes = [
    "order_submitted",
    "order_paid",
  ];

  /// <summary>Fresh-start rules before listening: no carried mirror, one first evaluation.</summary>
  private void StartFresh() {
    // Nothing survives a restart, so the first event after it is judged against empty state.
    _value = null;
    _evaluatedSinceStart = false;
    _lastWorkAt = 0;
    _lastBoardAt = 0;
    _attentionOrder.Clear();
    _attentionSeen.Clear();
    _forceRefreshNext = false;
    // Drops wakes from before the start so they do not cut short the first backoff.
    _wake.Reset();
  }

  /// <summary>
  /// Applies one put/patch to the local mirror at its path.
  /// </summary>
  private void Apply(string kind, string path, JsonNode? data) {
    // RemoveEmptyEntries makes "/" and "" both mean the root, e.g. "/a//b" becomes ["a","b"].
    string[] segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);

    if (kind == "put") {
      // Clones detach the node from the parsed message, since a JsonNode can have only one parent.
      SetAt(segments, data?.DeepClone());
    } else if (data is JsonObject children) {
      // A patch's path is where it applies; each child key is a field under it.
      foreach ((string key, JsonNode? child) in children) {
        // A null child deletes that field, as SetAt removes on null.
        SetAt([.. segments, key], child?.DeepClone());
      }
    }
  }

  private void SetAt(string[] segments, JsonNode? node) {
    if (segments.Length == 0) {
      _value = node;
      return;
    }

    // A scalar or missing root is replaced by an object so a deeper path can be written.
    if (_value is not JsonObject root) {
      root = [];
      _value = root;
    }

    JsonObject current = root;

    foreach (string segment in segments[..^1]) {
      // Intermediate scalars are overwritten by objects too; the path always wins.
      if (current[segment] is not JsonObject child) {
        child = [];
        current[segment] = child;
      }

      current = child;
    }

    if (node is null) {
      current.Remove(segments[^1]);
    } else {
      current[segments[^1]] = node;
    }
  }

  /// <summary>
  /// Compares against the mirror: a newer workAt signals a sync, a changed boardAt
  /// publishes a board change, and a new attention-type announcement is published once.
  /// On the first evaluation after a start, only a fresh announcement counts.
  /// </summary>
  private void Evaluate() {
    bool firstSinceStart = !_evaluatedSinceStart;
    _evaluatedSinceStart = true;

    double? workAt = ReadNumber(_value?["workAt"]);
    double? boardAt = ReadNumber(_value?["boardAt"]);

    // Only an increase signals a sync; an equal or older workAt after a reconnect stays silent.
    if (workAt is { } work && work > _lastWorkAt) {
      _lastWorkAt = work;
      _log?.Invoke($"doorbell work workAt={work:0}");
      _sync.Signal("doorbell");
    }

    // Any difference counts, so a board time that moves backwards still publishes.
    if (boardAt is { } board && board != _lastBoardAt) {
      _lastBoardAt = board;
      _notifier.Publish("board.changed",
        new BoardChangedNotification((long)board));
    }

    JsonObject? last = _value?["last"] as JsonObject;
    string? type = ReadText(last?["type"]);
    string? orderId = ReadText(last?["orderId"]);

    if (type is null || orderId is null || !AttentionTypes.Contains(type)) {
      return;
    }

    // Once per announcement across reconnects within a session.
    string key = type + ":" + orderId;
    // Recording the key before the freshness check means a stale announcement skipped at start is
    // never announced later either.
    if (!_attentionSeen.Add(key)) {
      return;
    }

    _attentionOrder.Enqueue(key);

    // Keeps at most AttentionMemory keys, evicting the oldest first.
    if (_attentionOrder.Count > _options.AttentionMemory) {
      _attentionSeen.Remove(_attentionOrder.Dequeue());
    }

    // On the first evaluation after a start the current announcement may be old:
    // only a fresh one is announced.
    if (firstSinceStart) {
      // Freshness uses boardAt as the announcement time in epoch milliseconds; e.g. now 1,000,000
      // and boardAt 990,000 is 10 s old.
      bool fresh = boardAt is { } announcedAt
        && _time.GetUtcNow().ToUnixTimeMilliseconds() - announcedAt <= _options.FreshAttention.TotalMilliseconds;

      if (!fresh) {
        _log?.Invoke($"doorbell attention skipped (old at start) type={type} orderId={orderId}");
        return;
      }
    }

    _log?.Invoke($"doorbell attention type={type} orderId={orderId}");
    _notifier.Publish("orders.attention",
      new OrdersAttentionNotification(type, orderId, ReadText(last?["orderNumber"])));
  }

  /// <summary>Numbers arrive as numbers; the encoder's doubles parse as double or int.</summary>
  private static double? ReadNumber(JsonNode? node) =>
    node is JsonValue value && value.TryGetValue<double>(out double number) ? number : null;

  /// <summary>Strings stay strings; scalars stringify (lastOrderNumber is a number).</summary>
  private static string? ReadText(JsonNode? node) {
    if (node is not JsonValue value) {
      return null;
    }

    if (value.TryGetValue<string>(out string? text)) {
      return text;
    }

    // Invariant culture keeps a number like 12.5 as "12.5" whatever the PC's locale.
    return value.TryGetValue<double>(out double number)
      ? number.ToString(System.Globalization.CultureInfo.InvariantCulture)
      : null;
  }
}
