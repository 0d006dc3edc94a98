/// <summary>
/// Outcome of a game probe: running, stopped, or not determined.
/// </summary>
internal enum GameState {
  Unknown,
  Running,
  Stopped
}
