/*
 * A two-valued mode whose default, being member 0, is Required.
 */
namespace Calsatix.Nori.Cli;

public enum WikiMode
{
    Required,
    None,
}
