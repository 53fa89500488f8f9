/*
 * Groups four Relative values, Yong, Yuan, Ji and Chou, as one record.
 */
using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

public sealed record YongRoles(Relative Yong, Relative Yuan, Relative Ji, Relative Chou);
