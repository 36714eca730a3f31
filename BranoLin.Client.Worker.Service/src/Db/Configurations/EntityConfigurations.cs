/*
 * Maps the list and dictionary properties of two entities to JSON text columns, and embeds two
 * settings objects as columns of the configuration table.
 */
using System.Text.Json;
using BranoLin.Client.Worker.Service.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace BranoLin.Client.Worker.Service.Db.Configurations;

/// <summary>
/// Collections are kept as JSON text columns.
/// </summary>
internal static class JsonColumn
{
    /// <summary>
    /// The comparer compares and hashes the serialized text and snapshots through a
    /// serialize-then-deserialize copy. So a list changed in place, say GroupIds from [1,2] to
    /// [1,2,3], gives new text and is saved. Text that deserializes to null loads as a new T.
    /// </summary>
    public static PropertyBuilder<T> AsJson<T>(this PropertyBuilder<T> property) where T : class, new()
    {
        return property.HasConversion(
            value => JsonSerializer.Serialize(value, JsonSerializerOptions.Default),
            text => JsonSerializer.Deserialize<T>(text, JsonSerializerOptions.Default) ?? new T(),
            new ValueComparer<T>(
                (a, b) => JsonSerializer.Serialize(a, JsonSerializerOptions.Default) == JsonSerializer.Serialize(b, JsonSerializerOptions.Default),
                value => JsonSerializer.Serialize(value, JsonSerializerOptions.Default).GetHashCode(),
                value => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, JsonSerializerOptions.Default), JsonSerializerOptions.Default)!));
    }
}

public class AccountToBeProvisionedEntityConfiguration : IEntityTypeConfiguration<AccountToBeProvisionedEntity>
{
    public void Configure(EntityTypeBuilder<AccountToBeProvisionedEntity> builder)
    {
        builder.Property(e => e.GroupIds).AsJson();
        builder.Property(e => e.UserFields).AsJson();
    }
}

public class AdProvisioningConfigurationEntityConfiguration : IEntityTypeConfiguration<AdProvisioningConfigurationEntity>
{
    public void Configure(EntityTypeBuilder<AdProvisioningConfigurationEntity> builder)
    {
        builder.Property(e => e.AccountGroupIds).AsJson();
        // Owned types share the owner's table as OuSettings_ and ConnectionSettings_ prefixed
        // columns.
        builder.OwnsOne(e => e.OuSettings);
        builder.OwnsOne(e => e.ConnectionSettings);
        // Required navigations mean the owned objects are always present, which matches the NOT
        // NULL owned columns in the migration.
        builder.Navigation(e => e.OuSettings).IsRequired();
        builder.Navigation(e => e.ConnectionSettings).IsRequired();
    }
}
