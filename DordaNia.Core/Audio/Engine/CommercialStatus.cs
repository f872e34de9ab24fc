/*
 * Declares a five-value status enumeration, ordered Active, ExpiringSoon, Scheduled, Expired,
 * Inactive.
 */
namespace DordaNia.Core.Audio.Engine;

public enum CommercialStatus { Active, ExpiringSoon, Scheduled, Expired, Inactive }
