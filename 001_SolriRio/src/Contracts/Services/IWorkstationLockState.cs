/*
 * Reports whether the workstation is locked and signals unlocking.
 */
using System;

namespace SolriRio.Contracts.Services;

public interface IWorkstationLockState
{
    bool IsLocked { get; }

    event EventHandler Unlocked;
}
