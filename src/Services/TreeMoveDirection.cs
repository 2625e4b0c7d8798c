namespace Bribenia.Services;

/// <summary>Sentido de un movimiento en el árbol del presupuesto: entre hermanos, o un nivel adentro o afuera.</summary>
public enum TreeMoveDirection { Up, Down, In, Out }
