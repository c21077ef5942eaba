namespace Calrero;

/// <summary>Plane the points are projected onto before the fit; the order of the command's PlaneNames.</summary>
public enum PlaneMode { WorldXY, CPlane, BestFit }

/// <summary>How a result is added to the document; the order of the command's OutputNames.</summary>
public enum OutputMode { PolyCurve, Exploded }
