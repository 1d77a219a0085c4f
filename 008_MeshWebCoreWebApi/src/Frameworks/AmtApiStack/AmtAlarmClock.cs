using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Intel.Manageability.WSManagement;
using Intel.Manageability.Cim.Typed;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    /// <summary>
    /// Provides all capabilities of the AmtAlarmClock component.
    /// </summary>
    public class AmtAlarmClock : IAmtAlarmClock
    {
        private readonly IAmtHelper _amtHelper;
        private readonly IAmtAlarmClockWsManWrapper _amtAlarmClockWsManWrapper;

        private const int NumOfRetries = 3;

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="amtHelper">AMT Helper.</param>
        /// <param name="amtAlarmClockWsManWrapper">AMT Alarm Clock WsManWrapper.</param>
        public AmtAlarmClock(IAmtHelper amtHelper, IAmtAlarmClockWsManWrapper amtAlarmClockWsManWrapper)
        {
            _amtHelper = amtHelper;
            _amtAlarmClockWsManWrapper = amtAlarmClockWsManWrapper;
        }

        /// <summary>
        /// Enumerates AMT endpoint alarm clocks.
        /// </summary>
        /// <param name="userName">Name of user.</param>
        /// <param name="userId">Id of a user.</param>
        /// <param name="endpointId">Id of AMT endpoint.</param>
        /// <param name="wsManClient">WsMan Client for service call.</param>
        /// <returns>Returns enumerated AMT endpoint alarm clocks.</returns>
        public List<DataModels.AmtAlarmClock> EnumerateAlarmClocks(string userName, Guid userId, string endpointId, IWSManClient wsManClient)
        {
            try
            {
                int i = 0;

                Collection<IPS_AlarmClockOccurrence> existingAlarmClocks;

                do
                {
                    existingAlarmClocks = _amtAlarmClockWsManWrapper.EnumerateAlarmClocks(wsManClient);

                    if (existingAlarmClocks != null)
                    {
                        break;
                    }

                    i++;
                } while (i < NumOfRetries);

                // Each occurrence is mapped to the data model, so an empty collection gives an
                // empty list.
                return existingAlarmClocks?.Select(MapToEndpointAlarmClockModel).ToList();
            }
            catch (Exception ex)
            {
                _amtHelper.LogError(userId, $"{nameof(EnumerateAlarmClocks)} failed for endpoint {endpointId} with exception {ex}.");

                return null;
            }
        }

        /// <summary>
        /// Deletes AMT endpoint alarm clock.
        /// </summary>
        /// <param name="userName">Name of user.</param>
        /// <param name="userId">Id of a user.</param>
        /// <param name="endpointId">Id of AMT endpoint.</param>
        /// <param name="alarm">AMT alarm clock that should be deleted.</param>
        /// <param name="totalAlarms">Number of existing alarm clocks.</param>
        /// <param name="wsManClient">WsMan Client for service call.</param>
        /// <returns>Returns <see langword="true"/> if alarm clock is deleted, <see langword="false"/> otherwise.</returns>
        public bool DeleteAlarmClock(string userName, Guid userId, string endpointId, DataModels.AmtAlarmClock alarm, int totalAlarms, IWSManClient wsManClient)
        {
            try
            {
                int deleteOrEnumerateAttempts = 0;

                Collection<IPS_AlarmClockOccurrence> existingAlarmClocks;

                // At most three deletes are sent, each followed by up to three enumerations. A
                // device that never changes sees 3 deletes and 9 enumerations.
                do
                {
                    _amtAlarmClockWsManWrapper.DeleteAlarmClocks(wsManClient, new IPS_AlarmClockOccurrence.CimKeys
                    {
                        InstanceID = alarm.Name
                    });

                    int j = 0;

                    do
                    {
                        existingAlarmClocks = _amtAlarmClockWsManWrapper.EnumerateAlarmClocks(wsManClient);

                        if (existingAlarmClocks != null)
                        {
                            break;
                        }

                        j++;
                    } while (j < NumOfRetries);

                    // A null enumeration or an unchanged count sends the delete again.
                    if (existingAlarmClocks != null && existingAlarmClocks.Count != totalAlarms)
                    {
                        break;
                    }

                    deleteOrEnumerateAttempts++;
                } while (deleteOrEnumerateAttempts < NumOfRetries);

                // Returns false when the device could not be enumerated after the last delete, or
                // still lists as many alarms as before. Exceptions also give false.
                if (existingAlarmClocks == null || existingAlarmClocks.Count == totalAlarms)
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _amtHelper.LogError(userId, $"{nameof(DeleteAlarmClock)} failed for alarm {alarm}, endpoint {endpointId} with exception {ex}.");

                return false;
            }
        }

        /// <summary>
        /// Sets AMT endpoint alarm clock.
        /// </summary>
        /// <param name="userName">Name of user.</param>
        /// <param name="userId">Id of a user.</param>
        /// <param name="amtAlarmClock">AMT alarm clock that should be set.</param>
        /// <param name="endpointId">Id of AMT endpoint.</param>
        /// <param name="wsManClient">WsMan Client for service call.</param>
        /// <returns>Returns <see langword="true"/> if alarm clock is set, <see langword="false"/> otherwise.</returns>
        public bool SetAlarmClock(string userName, Guid userId, DataModels.AmtAlarmClock amtAlarmClock, string endpointId, IWSManClient wsManClient)
        {
            try
            {
                IPS_AlarmClockOccurrence ipsAlarmClock = MapEndpointAlarmClockModelToIps(amtAlarmClock);

                int i = 0;

                uint setResult;

                do
                {
                    setResult = _amtAlarmClockWsManWrapper.SetAlarmClock(ipsAlarmClock, wsManClient);

                    if (setResult == 0)
                    {
                        break;
                    }

                    i++;
                } while (i < NumOfRetries);

                return setResult == 0;
            }
            catch (Exception ex)
            {
                _amtHelper.LogError(userId, $"{nameof(SetAlarmClock)} failed for endpoint {endpointId} with exception {ex}.");

                return false;
            }
        }

        /// <summary>
        /// Maps AMT endpoint alarm clock information retrieved from WsMan to AMT endpoint alarm clock entity.
        /// </summary>
        /// <param name="alarmClockOccurrence">AMT endpoint alarm clock.</param>
        /// <returns>Returns AMT endpoint alarm clock entity.</returns>
        private DataModels.AmtAlarmClock MapToEndpointAlarmClockModel(IPS_AlarmClockOccurrence alarmClockOccurrence)
        {
            return new DataModels.AmtAlarmClock
            {
                Name = alarmClockOccurrence.InstanceID,
                DeleteOnCompletion = alarmClockOccurrence.DeleteOnCompletion,
                StartTime = DateTime.Parse(alarmClockOccurrence.StartTime.StringValue()).ToUniversalTime(),
                Interval = alarmClockOccurrence.IntervalExist ? new AlarmClockInterval
                {
                    Days = alarmClockOccurrence.Interval.Days,
                    Hours = alarmClockOccurrence.Interval.Hours,
                    Minutes = alarmClockOccurrence.Interval.Minutes
                } : null
            };
        }

        /// <summary>
        /// Maps AMT endpoint alarm clock entity to AMT endpoint alarm clock WsMan specific to be set on AMT endpoint.
        /// </summary>
        /// <param name="amtAlarmClock">AMT endpoint alarm clock entity.</param>
        /// <returns>AMT endpoint alarm clock WsMan specific to be set on AMT endpoint.</returns>
        private static IPS_AlarmClockOccurrence MapEndpointAlarmClockModelToIps(DataModels.AmtAlarmClock amtAlarmClock)
        {
            var ipsAlarmClock = new IPS_AlarmClockOccurrence
            {
                InstanceID = amtAlarmClock.Name,
                DeleteOnCompletion = amtAlarmClock.DeleteOnCompletion,
                StartTime = new CIMDateTimeAbsolute(amtAlarmClock.StartTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'"))
            };

            // An alarm without an interval occurs once: the field is left out.
            if (amtAlarmClock.Interval != null)
            {
                ipsAlarmClock.Interval = new CimDateTimeInterval(0, 0, amtAlarmClock.Interval.Days, amtAlarmClock.Interval.Hours, amtAlarmClock.Interval.Minutes, 0, 0);
            }

            return ipsAlarmClock;
        }
    }
}
