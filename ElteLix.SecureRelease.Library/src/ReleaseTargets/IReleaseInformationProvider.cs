/*
 * Contract for building DeviceInformation from serialized text and an optional numeric device id,
 * and for serializing it back.
 */
using ElteLix.SecureRelease.Contracts;
using System;

namespace ElteLix.SecureRelease.Library.ReleaseTargets
{
  public interface IReleaseInformationProvider
  {
    DeviceInformation CreateDeviceInformation(Nullable<Int32> deviceId, String serializedDeviceInformation);
    String SerializeDeviceInformation(DeviceInformation objectToSerialize);
  }
}
