/*
 * Immutable records with value equality carry one reading, and the snapshot nests a battery record
 * for the power details.
 */
namespace Lorvimex.EquipmentTest.WinPE;

internal sealed record TelemetrySnapshot(
    double? CpuTemperatureC,
    int? FanRpm,
    BatteryTelemetry Battery);

/// <summary>
/// Only charge, health and cycle count are nullable; the capacities, rate and voltage are plain
/// doubles.
/// </summary>
internal sealed record BatteryTelemetry(
    int? ChargePercent,
    int? HealthPercent,
    bool Charging,
    string State,
    double CurrentCapacityWh,
    double FullChargeCapacityWh,
    double DesignCapacityWh,
    double RateWatts,
    double VoltageVolts,
    int? CycleCount);
