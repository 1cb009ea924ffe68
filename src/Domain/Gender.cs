/*
 * The gender recorded for a customer. Stored by member name, so the names must not change.
 */
namespace FortuneKit.Domain;

public enum Gender
{
    Unknown,
    Male,
    Female
}
