namespace RalnoVex.Core.Services;

public enum RestoreFit { Newer, Missing, Same, Older, NoDevice, Incompatible }
