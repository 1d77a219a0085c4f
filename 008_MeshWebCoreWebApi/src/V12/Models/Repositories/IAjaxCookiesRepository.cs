/*
 * Declares lookup of a user's AjaxCookie by user Guid.
 */
using System;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IAjaxCookiesRepository
    {
        AjaxCookie GetAjaxCookie(Guid userId);
    }
}
