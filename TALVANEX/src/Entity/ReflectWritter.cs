/*
 * Serializes an object's public instance properties into the stream of the StreamManage base class
 * by reflection, writing values only: the names handed on to ConvertDataToByte are never written.
 * WriteObj picks a branch for each property by its type. Scalars and strings go to
 * ConvertDataToByte, which calls the typed Write method for the exact runtime type. Lists,
 * ArrayLists, arrays and dictionaries go to helpers that write an Int16 count followed by their
 * elements or entries. Nested class instances go to GetClassType, which repeats the same dispatch
 * recursively and uses the classPath field to refuse a class type met inside itself. Every method
 * reports through a bool result and an out errMsg, and the whole write stops at the first failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace TALVANEX.Entity
{
    /// <summary>
    /// 反射写入者
    /// </summary>
    public class ReflectWritter:TALVANEX.IO.StreamManage
    {
        #region 构造方法
        /// <summary>
        /// Both constructors only pass their arguments on to StreamManage. The only state this
        /// class adds is classPath, so everything written goes to the base class's stream.
        /// </summary>
        public ReflectWritter(byte[] bts) : base(bts) { }
        public ReflectWritter() : base() { }
        #endregion

        #region 方法

        /// <summary>
        /// 转换对象为字节
        /// </summary>
        /// <returns></returns>
        public bool WriteObj(object obj, out string errMsg)
        {
            // Returns true with errMsg cleared only when every property was handled. On false,
            // errMsg is the innermost failure message, because each failing branch returns at once
            // and keeps what its helper set. Values written before a failure remain in the stream;
            // nothing in this class rewinds it.
            errMsg = "GetPropertyInfo->";
            // GetType() runs before the try, so a null obj throws NullReferenceException to the
            // caller instead of returning false.
            Type type = obj.GetType();
            string property = string.Empty;

            try
            {
                #region 获取传入对象的类型类型
                // Properties are written in the order GetProperties returns them, and nothing
                // marks where one value ends and the next begins. Whatever reads the bytes back
                // has to walk the same type's properties in the same order.
                foreach (PropertyInfo pis in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    #region 数值类型处理
                    // Value types pass this check, and so does every enum, since enums are value
                    // types. ConvertDataToByte writes an enum as its underlying number, so the
                    // IsEnum branch further down is never reached. Structs such as Guid match none
                    // of its cases and fail.
                    if (pis.PropertyType.IsValueType || pis.PropertyType == typeof(byte))
                    {
                        // A value property without a public setter writes nothing at all. A
                        // Nullable<T> property also passes IsValueType. With a value it boxes to a
                        // plain T and is written as T, e.g. an int? holding 5 is written as Int32
                        // 5. When it is null, GetValue returns null, ConvertDataToByte throws, and
                        // the write fails.
                        if (pis.GetSetMethod() != null)
                        {
                            // property is only handed on as the name argument. It ends up in no
                            // bytes and in no error message from this branch.
                            property = pis.Name;
                            //反射对象
                            if (!ConvertDataToByte(property, pis.GetValue(obj, null), out errMsg))
                                return false;
                        }
                    }
                    #endregion
                    #region 字符串类型处理
                    else if (pis.PropertyType == typeof(string))
                    {
                        property = pis.Name;
                        // As with value properties, a string property without a public setter is
                        // skipped and writes nothing.
                        if (pis.GetSetMethod() != null)
                        {
                            if (pis.GetValue(obj, null) != null)
                            {
                                //反射对象
                                if (!ConvertDataToByte(property, pis.GetValue(obj, null), out errMsg))
                                {
                                    return false;
                                }
                            }
                            else//null->默认字符串
                            {
                                // A null string is first assigned string.Empty on obj itself, so
                                // WriteObj can change the object it is given. GetClassType writes
                                // the same empty string for nested objects but leaves them
                                // unchanged.
                                pis.SetValue(obj, string.Empty, null);
                                if (!ConvertDataToByte(property, string.Empty, out errMsg))
                                {
                                    return false;
                                }
                            }
                        }
                    }
                    #endregion
                    #region 字典类型处理
                    else if (pis.PropertyType.Name == typeof(Dictionary<,>).Name)
                    {
                        // typeof(Dictionary<,>).Name is "Dictionary`2", so this compares only the
                        // simple name. Every Dictionary<TKey,TValue> matches whatever its type
                        // arguments, and so would any other two-parameter type named Dictionary.
                        // Dictionary properties are written whether or not they have a setter.
                        if (!GetDictionaryType(obj, pis, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表类型处理
                    else if (pis.PropertyType.Name == typeof(List<>).Name)
                    {
                        // Same name test as above, with "List`1": any List<T> matches, and the
                        // list is written even when the property has no setter.
                        if (!GetListType(obj, pis, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 数组列表处理
                    else if (pis.PropertyType.Name == typeof(ArrayList).Name)
                    {
                        // An ArrayList property is written as an Int16 count followed by its
                        // elements, each chosen by its own runtime type. A null property makes
                        // GetArrayList fail.
                        if (!GetArrayList(obj, pis, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 类类型处理 **不包括集合的类型**
                    else if (pis.PropertyType.IsClass && !pis.PropertyType.IsGenericType && !pis.PropertyType.IsArray && !pis.PropertyType.IsEnum)
                    {
                        // A nested class is written inline with no marker of its own. A null value
                        // is written as a new instance of the property's type, which is what the
                        // reader makes of it.
                        if (!GetClassType(pis.GetValue(obj, null) ?? Activator.CreateInstance(pis.PropertyType), out errMsg))
                            return false;
                    }
                    #endregion
                    #region 数组类型
                    else if (pis.PropertyType.IsArray)
                    {
                        // The class branch above excludes arrays through IsArray, so a string[] or
                        // int[] property reaches GetArrayType here.
                        if (!GetArrayType(obj, pis, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 枚举类型
                    else if (pis.PropertyType.IsEnum)
                    {
                        if (!GetEnumType(obj, pis, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 未处理
                    else
                    {
                        // Reached by property types that no branch takes, such as an interface
                        // like IList<int>, or a generic class other than List<T> and
                        // Dictionary<TKey,TValue>, e.g. HashSet<int>. errMsg is then just the
                        // property's name, without any prefix.
                        errMsg = pis.Name;
                        return false;
                    }
                    #endregion
                }
                #endregion
            }
            catch (Exception ex)
            {
                // By now errMsg may hold the prefix left by the last helper call instead of this
                // method's own. For example, after a value was written it holds
                // "ConvertDataToByte->", and the exception text is appended after that.
                errMsg += ex.ToString();
                return false;
            }
            // Only WriteObj clears errMsg on success. The private helpers return true with a
            // prefix still in errMsg, so callers have to go by the returned bool.
            errMsg = string.Empty;
            return true;
        }
        /// <summary>
        /// 获取数组列表类型数据
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="pi"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private bool GetArrayList(object obj, PropertyInfo pi, out string errMsg)
        {
            // Writes the ArrayList held in property pi of obj. A null property throws at
            // pro.GetType() and is reported through the catch.
            errMsg = "GetArrayList->";
            try
            {
                object pro = pi.GetValue(obj, null);
                // Count is narrowed with Convert.ToInt16, so more than 32767 elements throws
                // OverflowException and fails. For example, a list of 40000 elements writes
                // nothing, not even the count.
                object count = Convert.ToInt16(pro.GetType().GetProperty("Count").GetValue(pro, null));

                // The count is boxed as Int16, so ConvertDataToByte writes it with WriteInt16
                // ahead of the elements. An empty list writes only this 0.
                if (!ConvertDataToByte("ALCount", count, out errMsg))
                    return false;
                foreach (object item in pro as IEnumerable)
                {
                    #region 列表成员类型数值处理
                    // The null test has to come first because item.GetType() throws on null.
                    // Value-type elements such as 3 or true are written directly, as Int32 and
                    // Boolean.
                    if (item != null && (item.GetType().IsValueType || item.GetType() == typeof(byte)))
                    {
                        if (!ConvertDataToByte("Item", item, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型字符串类型处理
                    else if (item == null || item.GetType() == typeof(string))
                    {
                        // An element of an ArrayList has no declared type, so a null element is
                        // written as an empty string by the branch below.
                        if (item != null)
                        {
                            //反射对象
                            if (!ConvertDataToByte("Item", item, out errMsg))
                            {
                                return false;
                            }
                        }
                        else//null->默认字符串
                        {
                            if (!ConvertDataToByte("Item", string.Empty, out errMsg))
                            {
                                return false;
                            }
                        }
                    }
                    #endregion
                    #region 列表成员类型字典类型处理
                    else if (item.GetType().Name == typeof(Dictionary<,>).Name)
                    {
                        // Collections inside the ArrayList go to the variants that take the
                        // collection object itself, since an element has no PropertyInfo.
                        if (!GetEnumDictionaryType(item, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型列表类型处理
                    else if (item.GetType().Name == typeof(List<>).Name)
                    {
                        if (!GetEnumListType(item, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型数组列表处理
                    else if (item.GetType().Name == typeof(ArrayList).Name)
                    {
                        // An ArrayList inside an ArrayList is refused, and its type name becomes
                        // the whole message.
                        errMsg = item.GetType().Name;
                        return false;
                    }
                    #endregion
                    #region 列表成员类型类类型处理
                    else
                    {
                        // Every other element, such as a class instance, goes to GetClassType. Its
                        // type is not recorded in classPath here; only class properties met inside
                        // GetClassType are.
                        if (!GetClassType(item, out errMsg))
                            return false;
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                errMsg += ex.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// 获取枚举数据
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="pi"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private bool GetEnumType(object obj, PropertyInfo pi, out string errMsg)
        {
            errMsg = "GetEnumType->";
            try
            {
                object pro = pi.GetValue(obj, null);    //数据特性
                // The enum value is asked for a "Length" property, which an enum does not have.
                // GetProperty therefore returns null, the call throws, and the catch reports it as
                // a failure. WriteObj and GetClassType write enum properties as value types, so
                // this method is not reached.
                object length = Convert.ToInt16(pro.GetType().GetProperty("Length").GetValue(pro, null));
                //C#枚举类型/IEnumerable也是枚举类型

                #region 列表转字节流
                if (!ConvertDataToByte("EnumLength", length, out errMsg))
                    return false;
                foreach (var item in pro as IEnumerable)
                {
                    #region 列表成员类型数值处理
                    if (item.GetType().IsValueType || item.GetType() == typeof(byte))
                    {
                        if (!ConvertDataToByte("Item", item, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型字符串类型处理
                    else if (item.GetType() == typeof(string))
                    {
                        if (item != null)
                        {
                            //反射对象
                            if (!ConvertDataToByte("Item", item, out errMsg))
                            {
                                return false;
                            }
                        }
                        else//null->默认字符串
                        {
                            if (!ConvertDataToByte("Item", string.Empty, out errMsg))
                            {
                                return false;
                            }
                        }
                    }
                    #endregion
                    #region 列表成员类型字典类型处理
                    else if (item.GetType().Name == typeof(Dictionary<,>).Name)
                    {
                        if (!GetEnumDictionaryType(item, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型列表类型处理
                    else if (item.GetType().Name == typeof(List<>).Name)
                    {
                        if (!GetEnumListType(item, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型数组列表处理
                    else if (item.GetType().Name == typeof(ArrayList).Name)
                    {
                        errMsg = item.GetType().Name;
                        return false;
                    }
                    #endregion
                    #region 列表成员类型类类型处理
                    else
                    {
                        if (!GetClassType(item, out errMsg))
                            return false;
                    }
                    #endregion
                }
                #endregion
            }
            catch (Exception ex)
            {
                errMsg += ex.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// 获取数组数据
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="pi"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private bool GetArrayType(object obj, PropertyInfo pi, out string errMsg)
        {
            // Writes the array held in property pi of obj as an Int16 ArrayLength followed by each
            // element. For example, a byte[] { 7, 9 } becomes Int16 2, then byte 7 and byte 9
            // through two WriteByte calls. A null property throws at pro.GetType() and fails.
            errMsg = "GetArrayType->";
            try
            {
                object pro = pi.GetValue(obj, null);    //数据特性
                // Length is narrowed to Int16 like the list counts, so an array of more than 32767
                // elements throws OverflowException and nothing is written for it.
                object length = Convert.ToInt16(pro.GetType().GetProperty("Length").GetValue(pro, null));
                //C#数组/IEnumerable也是列表类型

                #region 列表转字节流
                if (!ConvertDataToByte("ArrayLength", length, out errMsg))
                    return false;
                foreach (var item in pro as IEnumerable)
                {
                    #region 列表成员类型数值处理
                    if (item != null && (item.GetType().IsValueType || item.GetType() == typeof(byte)))
                    {
                        if (!ConvertDataToByte("Item", item, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型字符串类型处理
                    else if (item == null ? pro is IEnumerable<string> : item.GetType() == typeof(string))
                    {
                        if (item != null)
                        {
                            //反射对象
                            if (!ConvertDataToByte("Item", item, out errMsg))
                            {
                                return false;
                            }
                        }
                        else//null->默认字符串
                        {
                            if (!ConvertDataToByte("Item", string.Empty, out errMsg))
                            {
                                return false;
                            }
                        }
                    }
                    #endregion
                    #region 列表成员类型字典类型处理
                    else if (item.GetType().Name == typeof(Dictionary<,>).Name)
                    {
                        // A dictionary or list stored as an array element is written with its own
                        // count, nested among this array's elements.
                        if (!GetEnumDictionaryType(item, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型列表类型处理
                    else if (item.GetType().Name == typeof(List<>).Name)
                    {
                        if (!GetEnumListType(item, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型数组列表处理
                    else if (item.GetType().Name == typeof(ArrayList).Name)
                    {
                        errMsg = item.GetType().Name;
                        return false;
                    }
                    #endregion
                    #region 列表成员类型类类型处理
                    else
                    {
                        // Class elements go to GetClassType one after another. Each writes its
                        // properties with no separator between elements.
                        if (!GetClassType(item, out errMsg))
                            return false;
                    }
                    #endregion
                }
                #endregion
            }
            catch (Exception ex)
            {
                errMsg += ex.ToString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// 列表成员获取列表类型
        /// </summary>
        /// <param name="list"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private bool GetEnumListType(object list, out string errMsg)
        {
            // Writes a List<T> met as an element, key or value of another collection, so it takes
            // the list itself instead of a property. The layout matches GetListType: an Int16
            // ListCount, then the elements by runtime type.
            errMsg = "GetEnumListType->";
            try
            {
                // A null list throws here at GetType() and is reported as a failure. More than
                // 32767 elements overflow the Int16 count in the same way.
                object count = Convert.ToInt16(list.GetType().GetProperty("Count").GetValue(list, null));

                #region 列表转字节流
                if (!ConvertDataToByte("ListCount", count, out errMsg))
                    return false;
                foreach (object item in list as IEnumerable)
                {
                    #region 列表成员类型数值处理
                    if (item != null && (item.GetType().IsValueType || item.GetType() == typeof(byte)))
                    {
                        if (!ConvertDataToByte("Item", item, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型字符串类型处理
                    else if (item == null ? list is IEnumerable<string> : item.GetType() == typeof(string))
                    {
                        if (item != null)
                        {
                            //反射对象
                            if (!ConvertDataToByte("Item", item, out errMsg))
                            {
                                return false;
                            }
                        }
                        else//null->默认字符串
                        {
                            if (!ConvertDataToByte("Item", string.Empty, out errMsg))
                            {
                                return false;
                            }
                        }
                    }
                    #endregion
                    #region 列表成员类型字典类型处理
                    else if (item.GetType().Name == typeof(Dictionary<,>).Name)
                    {
                        if (!GetEnumDictionaryType(item, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型列表类型处理
                    else if (item.GetType().Name == typeof(List<>).Name)
                    {
                        // Lists nested any number of levels deep recurse through this method, and
                        // each inner list gets its own count.
                        if (!GetEnumListType(item, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型数组列表处理
                    else if (item.GetType().Name == typeof(ArrayList).Name)
                    {
                        errMsg = item.GetType().Name;
                        return false;
                    }
                    #endregion
                    #region 列表成员类型类类型处理
                    else
                    {
                        if (!GetClassType(item, out errMsg))
                            return false;
                    }
                    #endregion
                }
                #endregion
            }
            catch (Exception ex)
            {
                errMsg += ex.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// 获取列表类型数据
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="pi"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private bool GetListType(object obj, PropertyInfo pi, out string errMsg)
        {
            // Writes the List<T> held in property pi of obj by the same rules as GetEnumListType,
            // which it uses for lists nested inside.
            errMsg = "GetListType->";
            try
            {
                object pro = pi.GetValue(obj, null);    //数据特性
                // A null list property throws here and is reported as a failure. An empty list
                // writes only a count of 0. A null element of a string list is written as an
                // empty string; a null element of any other type fails.
                object count = Convert.ToInt16(pro.GetType().GetProperty("Count").GetValue(pro, null));

                #region 列表转字节流
                if (!ConvertDataToByte("ListCount", count, out errMsg))
                    return false;
                foreach (object item in pro as IEnumerable)
                {
                    #region 列表成员类型数值处理
                    if (item != null && (item.GetType().IsValueType || item.GetType() == typeof(byte)))
                    {
                        if (!ConvertDataToByte("Item", item, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型字符串类型处理
                    else if (item == null ? pro is IEnumerable<string> : item.GetType() == typeof(string))
                    {
                        if (item != null)
                        {
                            //反射对象
                            if (!ConvertDataToByte("Item", item, out errMsg))
                            {
                                return false;
                            }
                        }
                        else//null->默认字符串
                        {
                            if (!ConvertDataToByte("Item", string.Empty, out errMsg))
                            {
                                return false;
                            }
                        }
                    }
                    #endregion
                    #region 列表成员类型字典类型处理
                    else if (item.GetType().Name == typeof(Dictionary<,>).Name)
                    {
                        if (!GetEnumDictionaryType(item, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型列表类型处理
                    else if (item.GetType().Name == typeof(List<>).Name)
                    {
                        // Each inner list gets its own count. For example, a List<List<int>>
                        // holding [[1, 2], [3]] writes Int16 2, Int16 2, Int32 1, Int32 2, Int16
                        // 1, Int32 3.
                        if (!GetEnumListType(item, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型数组列表处理
                    else if (item.GetType().Name == typeof(ArrayList).Name)
                    {
                        errMsg = item.GetType().Name;
                        return false;
                    }
                    #endregion
                    #region 列表成员类型类类型处理
                    else
                    {
                        if (!GetClassType(item, out errMsg))
                            return false;
                    }
                    #endregion
                }
                #endregion
            }
            catch (Exception ex)
            {
                errMsg += ex.ToString();
                return false;
            }

            return true;
        }
        /// <summary>
        /// 字典成员获取列表类型
        /// </summary>
        /// <param name="list"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private bool GetEnumDictionaryType(object list, out string errMsg)
        {
            // Writes a dictionary met inside another collection: an Int16 DictCount, then for each
            // entry its key followed by its value, both chosen by runtime type. Entries go out in
            // the dictionary's enumeration order.
            errMsg = "GetEnumDictionaryType->";
            try
            {
                object count = Convert.ToInt16(list.GetType().GetProperty("Count").GetValue(list, null));

                #region 列表转字节流
                if (!ConvertDataToByte("DictCount", count, out errMsg))
                    return false;
                foreach (object item in list as IEnumerable)
                {
                    #region  列表成员类型Key处理
                    // Each entry arrives as a boxed KeyValuePair, so Key and Value are read by
                    // reflection. That lets one loop serve every key and value type.
                    object key = item.GetType().GetProperty("Key").GetValue(item, null);
                    //列表成员类型Key数值处理
                    if (key.GetType().IsValueType || key.GetType() == typeof(byte))
                    {
                        if (!ConvertDataToByte("Key", key, out errMsg))
                            return false;
                    }
                    #region 列表成员类型Key字符串类型处理
                    else if (key.GetType() == typeof(string))
                    {
                        if (key != null)
                        {
                            //反射对象
                            if (!ConvertDataToByte("Key", key, out errMsg))
                            {
                                return false;
                            }
                        }
                        else//null->默认字符串
                        {
                            if (!ConvertDataToByte("Key", string.Empty, out errMsg))
                            {
                                return false;
                            }
                        }
                    }
                    #endregion
                    #region 列表成员类型Key字典类型处理
                    else if (key.GetType().Name == typeof(Dictionary<,>).Name)
                    {
                        if (!GetEnumDictionaryType(key, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型Key列表类型处理
                    else if (key.GetType().Name == typeof(List<>).Name)
                    {
                        if (!GetEnumListType(key, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型Key数组列表处理
                    else if (key.GetType().Name == typeof(ArrayList).Name)
                    {
                        errMsg = key.GetType().Name;
                        return false;
                    }
                    #endregion
                    #region 列表成员类型Key类类型处理
                    else
                    {
                        if (!GetClassType(key, out errMsg))
                            return false;
                    }
                    #endregion
                    #endregion
                    #region 列表成员类型Value处理
                    // A null value makes value.GetType() throw, so an entry such as { "a", null }
                    // fails the whole write even when the values are strings. A
                    // Dictionary<TKey,TValue> never holds a null key, so keys do not meet this
                    // case.
                    object value = item.GetType().GetProperty("Value").GetValue(item, null);
                    //列表成员类型Value数值处理
                    if (value.GetType().IsValueType || value.GetType() == typeof(byte))
                    {
                        if (!ConvertDataToByte("Value", value, out errMsg))
                            return false;
                    }
                    #region 列表成员类型Value字符串类型处理
                    else if (value.GetType() == typeof(string))
                    {
                        if (value != null)
                        {
                            //反射对象
                            if (!ConvertDataToByte("Value", value, out errMsg))
                            {
                                return false;
                            }
                        }
                        else//null->默认字符串
                        {
                            if (!ConvertDataToByte("Value", string.Empty, out errMsg))
                            {
                                return false;
                            }
                        }
                    }
                    #endregion
                    #region 列表成员类型Value字典类型处理
                    else if (value.GetType().Name == typeof(Dictionary<,>).Name)
                    {
                        // A nested dictionary recurses with its own DictCount, written between
                        // this entry's key and the next entry.
                        if (!GetEnumDictionaryType(value, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型Value列表类型处理
                    else if (value.GetType().Name == typeof(List<>).Name)
                    {
                        if (!GetEnumListType(value, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型Value数组列表处理
                    else if (value.GetType().Name == typeof(ArrayList).Name)
                    {
                        errMsg = value.GetType().Name;
                        return false;
                    }
                    #endregion
                    #region 列表成员类型Value类类型处理
                    else
                    {
                        if (!GetClassType(value, out errMsg))
                            return false;
                    }
                    #endregion
                    #endregion
                }
                #endregion
            }
            catch (Exception ex)
            {
                errMsg += ex.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// 获取字典类型数据
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="pi"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private bool GetDictionaryType(object obj,PropertyInfo pi, out string errMsg)
        {
            // Writes the dictionary held in property pi of obj with the same layout as
            // GetEnumDictionaryType. A null property throws at pro.GetType() and fails.
            errMsg = "GetDictionaryType->";
            try
            {
                object pro = pi.GetValue(obj, null);    //数据特性
                // As for lists, more than 32767 entries overflow the Int16 count and fail.
                object count = Convert.ToInt16(pro.GetType().GetProperty("Count").GetValue(pro, null));

                #region 列表转字节流
                if (!ConvertDataToByte("DictCount", count, out errMsg))
                    return false;
                foreach (object item in pro as IEnumerable)
                {
                    #region  列表成员类型Key处理
                    object key = item.GetType().GetProperty("Key").GetValue(item, null);
                    //列表成员类型Key数值处理
                    if (key.GetType().IsValueType || key.GetType() == typeof(byte))
                    {
                        // The name "Key" + key differs from the plain "Key" used in
                        // GetEnumDictionaryType, but ConvertDataToByte never writes the name, so
                        // both produce the same bytes. For example, a Dictionary<int, string>
                        // holding { 3, "x" } writes Int16 1, Int32 3, then the string "x".
                        if (!ConvertDataToByte("Key" + key, key, out errMsg))
                            return false;
                    }
                    #region 列表成员类型Key字符串类型处理
                    else if (key.GetType() == typeof(string))
                    {
                        if (key != null)
                        {
                            //反射对象
                            if (!ConvertDataToByte("Key"+key, key, out errMsg))
                            {
                                return false;
                            }
                        }
                        else//null->默认字符串
                        {
                            if (!ConvertDataToByte("Key" + key, string.Empty, out errMsg))
                            {
                                return false;
                            }
                        }
                    }
                    #endregion
                    #region 列表成员类型Key字典类型处理
                    else if (key.GetType().Name == typeof(Dictionary<,>).Name)
                    {
                        if (!GetEnumDictionaryType(key, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型Key列表类型处理
                    else if (key.GetType().Name == typeof(List<>).Name)
                    {
                        if (!GetEnumListType(key, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型Key数组列表处理
                    else if (key.GetType().Name == typeof(ArrayList).Name)
                    {
                        errMsg = key.GetType().Name;
                        return false;
                    }
                    #endregion
                    #region 列表成员类型Key类类型处理
                    else
                    {
                        if (!GetClassType(key, out errMsg))
                            return false;
                    }
                    #endregion
                    #endregion
                    #region 列表成员类型Value处理
                    // Same null rule as for nested dictionaries: a null value throws at GetType()
                    // and fails the write.
                    object value = item.GetType().GetProperty("Value").GetValue(item, null);
                    //列表成员类型Value数值处理
                    if (value.GetType().IsValueType || value.GetType() == typeof(byte))
                    {
                        if (!ConvertDataToByte("Value", value, out errMsg))
                            return false;
                    }
                    #region 列表成员类型Value字符串类型处理
                    else if (value.GetType() == typeof(string))
                    {
                        if (value != null)
                        {
                            //反射对象
                            if (!ConvertDataToByte("Value", value, out errMsg))
                            {
                                return false;
                            }
                        }
                        else//null->默认字符串
                        {
                            if (!ConvertDataToByte("Value", string.Empty, out errMsg))
                            {
                                return false;
                            }
                        }
                    }
                    #endregion
                    #region 列表成员类型Value字典类型处理
                    else if (value.GetType().Name == typeof(Dictionary<,>).Name)
                    {
                        if (!GetEnumDictionaryType(value, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型Value列表类型处理
                    else if (value.GetType().Name == typeof(List<>).Name)
                    {
                        if (!GetEnumListType(value, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表成员类型Value数组列表处理
                    else if (value.GetType().Name == typeof(ArrayList).Name)
                    {
                        errMsg = value.GetType().Name;
                        return false;
                    }
                    #endregion
                    #region 列表成员类型Value类类型处理
                    else
                    {
                        // Class values are written through GetClassType, inline after their key
                        // with no marker of their own.
                        if (!GetClassType(value, out errMsg))
                            return false;
                    }
                    #endregion
                    #endregion
                }
                #endregion
            }
            catch (Exception ex)
            {
                errMsg += ex.ToString();
                return false;
            }
            return true;
        }
        /// <summary>
        /// Types of the class properties that GetClassType is inside of, outermost first.
        /// </summary>
        private List<Type> classPath = new List<Type>();
        /// <summary>
        /// 获取类类型数据
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private bool GetClassType(object obj, out string errMsg)
        {
            // Writes every public instance property of obj by the same rules as WriteObj, for
            // objects reached through class properties, collection elements and dictionary keys or
            // values. It differs in three ways: null strings are not assigned back to obj, nested
            // class properties pass the classPath check, and an unsupported property is reported
            // by its type name.
            errMsg = "GetClassType->";
            try
            {
                string name = string.Empty;
                #region 分析每个类的属性类型
                // obj is never null here. Null class properties are replaced by new instances
                // before the call, and a null collection element either becomes an empty string or
                // fails at GetType() before reaching this method.
                Type t = obj.GetType();
                // Only public instance properties are written, as in WriteObj.
                foreach (PropertyInfo pis in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    #region 数值类型处理
                    if (pis.PropertyType.IsValueType || pis.PropertyType == typeof(byte))
                    {
                        // As in WriteObj, a value property without a public setter is skipped, and
                        // nullable properties follow the same rule as there.
                        if (pis.GetSetMethod() != null)
                        {
                            name = pis.Name;
                            //反射对象
                            if (!ConvertDataToByte(name, pis.GetValue(obj, null), out errMsg))
                                return false;
                        }
                    }
                    #endregion
                    #region 字符串类型处理
                    else if (pis.PropertyType == typeof(string))
                    {
                        if (pis.GetSetMethod() != null)
                        {
                            if (pis.GetValue(obj, null) != null)
                            {
                                name = pis.Name;
                                //反射对象
                                if (!ConvertDataToByte(name, pis.GetValue(obj, null), out errMsg))
                                    return false;
                            }
                            else//null->默认字符串
                            {
                                // The empty string is written without assigning it to the
                                // property, so nested objects are left as they were.
                                name = pis.Name;
                                if (!ConvertDataToByte(name, string.Empty, out errMsg))
                                    return false;
                            }
                        }
                    }
                    #endregion
                    #region 字典类型处理
                    else if (pis.PropertyType.Name == typeof(Dictionary<,>).Name)
                    {
                        //列表读入
                        if (!GetDictionaryType(obj, pis, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 列表类型处理
                    else if (pis.PropertyType.Name == typeof(List<>).Name)
                    {
                        //列表读入
                        if (!GetListType(obj, pis, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 类类型处理
                    else if (pis.PropertyType.IsClass && !pis.PropertyType.IsGenericType && !pis.PropertyType.IsArray && !pis.PropertyType.IsEnum)
                    {
                        // A class type already being written further up, through a back reference
                        // or a property of its own type, would recurse without end: it is refused.
                        // A null value is written as a new instance, as in WriteObj.
                        if (classPath.Contains(pis.PropertyType))
                        {
                            // For example, take a class Node with a property Parent of type Node.
                            // The first Node-typed property met inside GetClassType adds Node to
                            // classPath. The Parent property of that child then finds Node already
                            // there, and the write fails even when Parent is null, since this
                            // check comes before GetValue.
                            errMsg = pis.PropertyType.Name;
                            return false;
                        }
                        // Activator.CreateInstance needs a public parameterless constructor.
                        // Without one, or for an abstract type, it throws and the catch below
                        // reports the failure.
                        object child = pis.GetValue(obj, null) ?? Activator.CreateInstance(pis.PropertyType);
                        classPath.Add(pis.PropertyType);
                        bool written = GetClassType(child, out errMsg);
                        // Remove runs before the result is tested, so classPath is restored on
                        // success and failure alike. A type left behind would cause a later
                        // property of that type to be refused, in this WriteObj call or a later
                        // one.
                        classPath.Remove(pis.PropertyType);
                        if (!written)
                            return false;
                    }
                    #endregion
                    #region 数组类型处理
                    else if (pis.PropertyType.IsArray)
                    {
                        if (!GetArrayType(obj, pis, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 枚举类型处理
                    else if (pis.PropertyType.IsEnum)
                    {
                        if (!GetEnumType(obj, pis, out errMsg))
                            return false;
                    }
                    #endregion
                    #region 兼容数组列表类型
                    else
                    {
                        // Reached by types the branches above do not take, such as interfaces or
                        // generic classes other than List<T> and Dictionary<TKey,TValue>. Both
                        // branches fail with the property's type name as the message.
                        if (pis.PropertyType.Name == typeof(ArrayList).Name)
                        {
                            errMsg = pis.PropertyType.Name;
                            return false;
                        }
                    #endregion
                    #region 其他类型
                        else
                        {
                            errMsg = pis.PropertyType.Name;
                            return false;
                        }
                    #endregion
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                errMsg = errMsg + ex.ToString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// 转换数据字节
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private bool ConvertDataToByte(string name, object obj, out string errMsg)
        {
            // Writes one scalar value with the typed Write method for its exact runtime type. name
            // is only passed along, including into the enum recursion, and is never written. On
            // success errMsg is left at this prefix.
            errMsg = "ConvertDataToByte->";
            // GetType() is outside the try, so a null obj throws to the caller. Every call to this
            // method sits inside the caller's own try, which reports the exception as a failure.
            Type type = obj.GetType();
            // An enum is written as the number it stands for, in its underlying type.
            if (type.IsEnum)
                return ConvertDataToByte(name, Convert.ChangeType(obj, Enum.GetUnderlyingType(type)), out errMsg);

            #region 获取传入对象的类型类型
            // After the enum step the value is matched against exact types. For example, an enum
            // with underlying type byte and value 2 becomes byte 2 and goes to WriteByte, while
            // one based on sbyte becomes an sbyte and fails below.
            try
            {
                // Types are matched exactly, so char, sbyte, nullable types and structs all fall
                // to the unsupported branch.
                if (type == typeof(DateTime))
                {
                    WriteDateTime((DateTime)obj);
                }
                else if (type == typeof(byte))
                {
                    WriteByte((byte)obj);
                }
                else if (type == typeof(bool))
                {
                    WriteBoolean((bool)obj);
                }
                else if (type == typeof(Int16))
                {
                    WriteInt16((Int16)obj);
                }
                else if (type == typeof(UInt16))
                {
                    WriteUInt16((UInt16)obj);
                }
                else if (type == typeof(Int32))
                {
                    WriteInt32((Int32)obj);
                }
                else if (type == typeof(UInt32))
                {
                    WriteUInt32((UInt32)obj);
                }
                else if (type == typeof(Int64))
                {
                    WriteInt64((Int64)obj);
                }
                else if (type == typeof(UInt64))
                {
                    WriteUInt64((UInt64)obj);
                }
                else if (type == typeof(float))
                {
                    // Written as the Double the float widens to, which is exact, so no precision is
                    // lost; the reader narrows it back to float.
                    WriteDouble((float)obj);
                }
                else if (type == typeof(double))
                {
                    WriteDouble((double)obj);
                }
                else if (type == typeof(string))
                {
                    // No string reaches this point as null. Callers substitute string.Empty first,
                    // and a null obj would already have thrown at GetType().
                    WriteString((string)obj);
                }
                else if (type == typeof(decimal))
                {
                    WriteDecimal((decimal)obj);
                }
                else
                {
                    // The message names the unmatched type, e.g. Char or Guid, and replaces the
                    // prefix rather than following it.
                    errMsg = string.Format("未找到对应的数据类型:{0}", type.Name);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // The exception text also replaces the prefix here, whereas the callers' catches
                // append to theirs.
                errMsg = ex.ToString();
                return false;
            }
            #endregion
            return true;
        }

        #endregion

    }
}
