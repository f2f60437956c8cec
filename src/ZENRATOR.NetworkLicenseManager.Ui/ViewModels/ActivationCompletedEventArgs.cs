/*
 * Holds the result of an activation dialog: a success flag, the XML path involved and optional
 * error text. All three are fixed when the object is constructed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZENRATOR.NetworkLicenseManager.Core;
using ZENRATOR.NetworkLicenseManager.Ui.Services;
using System;

namespace ZENRATOR.NetworkLicenseManager.Ui.ViewModels;

/// <summary>Event args for activation dialog completion.</summary>
internal sealed class ActivationCompletedEventArgs : EventArgs
{
    public ActivationCompletedEventArgs(bool success, string xmlPath, string? error)
    {
        Success = success;
        XmlPath = xmlPath;
        Error = error;
    }

    public bool Success { get; }
    public string XmlPath { get; }
    /// <summary>
    /// Null when no error text was supplied.
    /// </summary>
    public string? Error { get; }
}
