namespace EvreNix.Core.Models;

public enum RuntimeMode { Live, Isolated }
