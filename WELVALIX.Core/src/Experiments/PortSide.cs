/*
 * The five sides a port can sit on: left, right, top, bottom or front.
 */
namespace WELVALIX.Core.Experiments;

public enum PortSide { Left, Right, Top, Bottom, Front }
