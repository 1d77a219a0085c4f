/*
 * Looks up the AjaxCookie record stored for a user id.
 */
using System;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IAjaxCookiesRepository
    {
        AjaxCookie GetAjaxCookie(Guid userId);
    }
}
