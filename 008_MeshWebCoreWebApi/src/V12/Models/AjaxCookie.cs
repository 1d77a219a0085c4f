/*
 * Pairs a cookie string of at most 16 characters with its expiry time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.V12.Models
{
    public class AjaxCookie
    {
        [MaxLength(16)]
        public string cookie { get; set; }
        public DateTime expireTime {get; set;}
    }
}
