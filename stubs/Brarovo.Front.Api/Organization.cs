/*
 * Stands in for the front program's API: the restaurant, its terminals, sections and points of
 * sale, and the people who work there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Brarovo.Front.Api.Data.Device;

namespace Brarovo.Front.Api.Data.Organization
{
    public interface IRestaurant
    {
        string LegalName { get; }
        string LegalAddress { get; }
        IAddress LegalAddressDetailed { get; }
        string TaxId { get; }
        string AccountingReasonCode { get; }
        string DepartmentCode { get; }
        string RegistrationNumber { get; }
        ICurrency Currency { get; }
    }

    public interface IAddress
    {
        string Country { get; }
        string City { get; }
        string ZipCode { get; }
    }

    public interface ICurrency
    {
        NumberFormatInfo FormatInfo { get; }
    }

    public interface ITerminal
    {
        Guid Id { get; }
        string Name { get; }
        ITerminalsGroup Group { get; }
    }

    public interface ITerminalsGroup
    {
        IRestaurant Restaurant { get; }
        ITerminal MainTerminal { get; }
    }

    public interface IHostTerminalSettings
    {
        bool IsMainTerminal { get; }
        CultureInfo Culture { get; }
        CultureInfo UICulture { get; }
    }

    public interface IPointOfSale
    {
        string Name { get; }
        ICashRegisterInfo CashRegister { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        IReadOnlyCollection<ITable> Tables { get; }
    }

    public interface ITable
    {
        int Number { get; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface IUser
    {
        string Name { get; }
        string Code { get; }
        string TaxpayerId { get; }
    }

    /// <summary>
    /// Whose rights an operation runs with.
    /// </summary>
    public interface IAuthCredentials
    {
    }
}
