/*
 * Callback returning LoginCredentials for a prompt message, an extra-information label and its
 * items.
 */
using com.mireto.pyrusium.contracts;

namespace Common
{
    public delegate LoginCredentials LoginDetails(string message, string additionalInfoLabel, string[] infoItems);
}
