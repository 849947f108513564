/*
 * Unit choice is either automatic or locked in place.
 */
namespace WELVALIX.Core.UI.GraphEngine;

public enum UnitMode { Auto, Locked }
