/*
 * Serializable container holding one language code string.
 */
using System;

[Serializable]
public class OutcoreSettings
{
    public string languageCode;
}
