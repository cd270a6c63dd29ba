/*
 * Fills an object's public instance properties from a binary stream by reflection, reading one
 * value per property in the order GetProperties yields them. ReadObj picks a path from each
 * property's type: GetDataFromByte for primitives, DateTime and strings, SetDictionaryType or
 * SetListType to refill collections the object already holds, and SetClassType for nested classes.
 * SetEnumDictionaryType, SetEnumListType and SetEnumClassType build new collections and objects,
 * and they recurse into each other for nested types. Each collection in the stream starts with an
 * Int16 count, so the byte layout must mirror the type's shape exactly. Every method stops at the
 * first failure and returns false with text in errMsg; classPath is the one piece of instance
 * state shared between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TALVANEX.IO;

namespace TALVANEX.Entity
{
    /// <summary>
    /// IMsg类反射读取器
    /// </summary>
    public class ReflectReader : StreamManage
    {
        #region ■■■■■ 构造函数 ■■■■■

        public ReflectReader(byte[] bts)
            : base(bts)
        {
        }

        public ReflectReader()
        {
        }

        #endregion

        #region ■■■■■ 反射读写 ■■■■■

        #region ★ ReadObj:递归读取子对象的属性 ★ 未验证
        /// <summary>
        /// 递归读取子对象的属性
        /// <remarks>递归读取对象类型的属性</remarks>
        /// </summary>
        /// <param name="obj">对象</param>
        /// <param name="errMsg">错误信息</param>
        /// <returns>
        /// True,False 操作成功或失败
        /// </returns>
        public bool ReadObj(object obj, out string errMsg)
        {
            // This prefix survives only until a nested call assigns errMsg through its own out
            // parameter. After that, the message is the innermost call's text, or an empty string
            // once a nested call has succeeded.
            errMsg = "SetProperTyInfo->";
            try
            {
                // A null obj throws here, is caught below, and the method returns false with the
                // exception text appended.
                Type type = obj.GetType();
                string propName = string.Empty;//属性名 
                object retObj = null;


                // No bytes are skipped or looked up by name: a property declared in the wrong
                // order, or a stream written for another type, misaligns every value after it.
                foreach (PropertyInfo pi in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Enums and other structs also count as value types here, so they are read by
                    // their short type name; GetDataFromByte accepts only the primitive names,
                    // DateTime and Decimal.
                    if (pi.PropertyType.IsValueType || pi.PropertyType == typeof(byte))
                    {//为值类型
                        propName = pi.Name;
                        // A read-only value property consumes no bytes, so the stream must hold no
                        // value for it.
                        if (pi.GetSetMethod() != null)//可写
                        {
                            if (!GetDataFromByte(propName, pi.PropertyType.Name, out retObj, out errMsg))
                                return false;
                            // GetDataFromByte chose its reader from this property's own type name,
                            // so the boxed value's type matches and SetValue accepts it. For
                            // example, a Single property receives a float.
                            pi.SetValue(obj, retObj, null);
                        }
                        continue;
                    }
                    else if (pi.PropertyType == typeof(string))
                    {//是字符串类型
                        propName = pi.Name;
                        // A non-null string that has no setter is skipped without reading.
                        if (pi.GetValue(obj, null) != null)//如果没有对值进行初始，这里会返回null
                        {
                            if (pi.GetSetMethod() != null)//可写
                            {
                                if (!GetDataFromByte(propName, pi.PropertyType.Name, out retObj, out errMsg))
                                {
                                    return false;
                                }
                                pi.SetValue(obj, retObj, null);
                            }
                        }
                        else
                        {
                            // The value is null at this point, so this writes an empty line to the
                            // console.
                            Console.WriteLine(pi.GetValue(obj, null));
                            // This SetValue runs before the setter check below, so a null
                            // read-only string throws, is caught, and fails the whole read.
                            pi.SetValue(obj, string.Empty, null);
                            if (pi.GetSetMethod() != null)//可写
                            {
                                if (!GetDataFromByte(propName, pi.PropertyType.Name, out retObj, out errMsg))
                                {
                                    return false;
                                }
                                pi.SetValue(obj, retObj, null);
                            }
                        }
                        continue;
                    }
                    else if (pi.PropertyType.Name == typeof(Dictionary<,>).Name)
                    {//字典对象
                        // The dictionary is filled in place, so no setter is needed, but the
                        // property must already hold a non-null IDictionary.
                        if (!SetDictionaryType(obj, pi, out errMsg))
                            return false;
                        continue;
                    }
                    else if (pi.PropertyType.Name == typeof(List<>).Name)
                    {//列表对象
                        // The list is filled in place, so the property needs no setter but must
                        // already hold a non-null IList.
                        if (!SetListType(obj, pi, out errMsg))
                            return false;
                        continue;
                    }
                    else if (pi.PropertyType.Name == typeof(ArrayList).Name)
                    {//ArrayList对象
                        // This replaces errMsg with just the type name, without the method prefix.
                        errMsg = pi.PropertyType.Name;
                        return false;
                    }
                    else if (pi.PropertyType.IsClass && !pi.PropertyType.IsGenericType && !pi.PropertyType.IsArray && !pi.PropertyType.IsEnum)
                    {//类对象 这里不应出现接口类型的属性 不能递归一个接口
                        // SetClassType builds a new instance and assigns it, so the property needs
                        // a setter and any object it held before is replaced.
                        if (!SetClassType(obj, pi, out errMsg))
                            return false;
                        continue;
                    }
                    else
                    {//这里包含了数组,无法解析的类型 和 枚举类型 这3个判断仅用作调试信息输出用
                        // All three sub-branches do the same thing: they append the type name and
                        // stop the read.
                        if (pi.PropertyType.IsArray)
                        {//数组
                            errMsg += pi.PropertyType.Name;
                            return false;
                        }
                        else if (pi.PropertyType.IsEnum)
                        {//枚举
                            errMsg += pi.PropertyType.Name;
                            return false;
                        }
                        else
                        {//其它
                            errMsg += pi.PropertyType.Name;
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errMsg += ex.ToString();
                return false;
            }
            // On success, errMsg is always empty, so callers can test either the return value or
            // the message.
            errMsg = string.Empty;
            return true;
        }
        #endregion

        #region ★ SetArrayListType:设置ArrayList对象属性 ★ 未验证
        /// <summary>
        /// 设置ArrayList对象属性
        /// </summary>
        /// <param name="obj">对象</param>
        /// <param name="pi">属性</param>
        /// <param name="errMsg">错误信息</param>
        /// <returns>
        /// True,False 操作成功或失败
        /// </returns>
        private bool SetArrayListType(object obj, PropertyInfo pi, out string errMsg)
        {
            errMsg = string.Empty;
            ArrayList arrayList = pi.GetValue(obj, null) as ArrayList;
            object retObj = null;
            object objItem = null;
            Int16 cnt = 0;
            cnt = Convert.ToInt16(retObj);
            for (int i = 0; i < cnt; i++)
            {
                objItem = retObj;
                arrayList.Add(objItem);
            }
            return true;
        }
        #endregion

        #region ★ SetEnumListType:设置列表类型中的列表类型的数据 ★ 未验证
        /// <summary>
        /// 设置列表类型中的列表类型的数据
        /// <remarks>递归设置列表类型中的列表类型的数据</remarks>
        /// </summary>
        /// <param name="type">类型</param>
        /// <param name="subList">枚举中的列表</param>
        /// <param name="errMsg">错误信息</param>
        /// <returns>
        /// True,False 操作成功或失败
        /// </returns>
        private bool SetEnumListType(Type type, out IList subList, out string errMsg)
        {
            subList = null;
            errMsg = "SetEnumListType->";
            object retObj = null;
            Int16 cnt = 0;
            Type genType = null;
            try
            {
                // The type must be generic with one argument, because genArgs is passed whole to
                // MakeGenericType. For example, List<int> yields a new List<int>; a type with no
                // arguments throws and the method returns false.
                Type[] genArgs = type.GetGenericArguments();
                genType = genArgs[0];
                var listType = typeof(List<>).MakeGenericType(genArgs);
                IList listObj = (IList)Activator.CreateInstance(listType);
                // The count is read as an Int16 because cnt's type name is "Int16". A zero or
                // negative count yields an empty list.
                if (!GetDataFromByte("ListCnt", cnt.GetType().Name, out retObj, out errMsg))
                    return false;
                cnt = Convert.ToInt16(retObj);
                // Example: for List<int>, the stream holds 2, 5, 7 as Int16, Int32, Int32 and the
                // result is {5, 7}. For List<List<int>>, the stream 2, 1, 9, 0 yields {{9}, {}},
                // because each inner list carries its own count.
                for (int i = 0; i < cnt; i++) //如果子列表中元素是值类型或字符串
                {

                    // Struct and enum element types are read by their short type name, the same as
                    // in ReadObj.
                    if (genType.IsValueType || genType == typeof(byte))
                    {//为值类型
                        if (!GetDataFromByte("Item", genType.Name, out retObj, out errMsg))
                            return false;
                        listObj.Add(retObj);
                        continue;
                    }
                    else if (genType == typeof(string))
                    {//字符串
                        if (!GetDataFromByte("Item", genType.Name, out retObj, out errMsg))
                            return false;
                        listObj.Add(retObj);
                        continue;
                    }
                    else if (genType.Name == typeof(Dictionary<,>).Name)
                    {//字典对象
                        IDictionary dict = null;
                        // Each nested dictionary element is built new and reads its own count
                        // first.
                        if (!SetEnumDictionaryType(genType, out dict, out errMsg))
                            return false;
                        listObj.Add(dict);
                        continue;
                    }
                    else if (genType.Name == typeof(List<>).Name)
                    {//列表对象
                        IList lit = null;
                        // Each nested list element reads its own Int16 count before its items.
                        if (!SetEnumListType(genType, out lit, out errMsg))
                            return false;
                        listObj.Add(lit);
                        continue;
                    }
                    else
                    {//这个分支仅当为Enum对象时做处理
                        // Every other element type comes here, including interfaces and arrays.
                        // SetEnumClassType then needs a public parameterless constructor;
                        // otherwise it fails and so does this list.
                        object rcls = null;
                        if (!SetEnumClassType(genType, out rcls, out errMsg))
                            return false;
                        listObj.Add(rcls);
                        continue;
                    }
                }
                // subList is assigned only after every item was read, so it stays null whenever
                // the method returns false.
                subList = listObj;
            }
            catch (Exception ex)
            {
                errMsg += ex.ToString();
                return false;
            }
            errMsg = string.Empty;
            return true;
        }
        #endregion

        #region ★ SetListType:设置列表类型数据 ★ 未验证
        /// <summary>
        /// 设置列表类型数据
        /// <remarks>递归设置列表类型中的字典类型的数据</remarks>
        /// </summary>
        /// <param name="obj">对象</param>
        /// <param name="pi">属性</param>
        /// <param name="errMsg">错误信息</param>
        /// <returns>
        /// True,False 操作成功或失败
        /// </returns>
        private bool SetListType(object obj, PropertyInfo pi, out string errMsg)
        {
            errMsg = "SetListType->";
            try
            {
                // A null property value, or one that is not an IList, makes Clear throw; the
                // exception is caught and the method fails.
                IList listObj = pi.GetValue(obj, null) as IList;

                // Old contents are dropped first. If a later item fails, the list is left holding
                // only the items read so far.
                listObj.Clear();
                object retObj = null;
                Int16 cnt = 0;
                Type genType = null;
                // The element type comes from the list's runtime type, not the declared property
                // type. A non-generic subclass has no arguments, so indexing genArgs throws and
                // the method fails.
                Type[] genArgs = listObj.GetType().GetGenericArguments();
                genType = genArgs[0];

                if (!GetDataFromByte("ListCnt", cnt.GetType().Name, out retObj, out errMsg))
                    return false;
                cnt = Convert.ToInt16(retObj);
                // Elements are read the same way as in SetEnumListType. Nested dictionaries, lists
                // and class elements are built new for each element.
                for (int i = 0; i < cnt; i++)
                {
                    if (genType.IsValueType || genType == typeof(byte))
                    {//为值类型
                        if (!GetDataFromByte("Item", genType.Name, out retObj, out errMsg))
                            return false;
                        listObj.Add(retObj);
                        continue;
                    }
                    else if (genType == typeof(string))
                    {//字符串
                        if (!GetDataFromByte("Item", genType.Name, out retObj, out errMsg))
                            return false;
                        listObj.Add(retObj);
                        continue;
                    }
                    else if (genType.Name == typeof(Dictionary<,>).Name)
                    {//字典对象
                        IDictionary dict = null;
                        if (!SetEnumDictionaryType(genType, out dict, out errMsg))
                            return false;
                        listObj.Add(dict);
                        continue;
                    }
                    else if (genType.Name == typeof(List<>).Name)
                    {//列表对象
                        IList lit = null;
                        if (!SetEnumListType(genType, out lit, out errMsg))
                            return false;
                        listObj.Add(lit);
                        continue;
                    }
                    else
                    {//这个分支仅当为Enum对象时做处理
                        object rcls = null;
                        if (!SetEnumClassType(genType, out rcls, out errMsg))
                            return false;
                        listObj.Add(rcls);
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                errMsg += ex.ToString();
                return false;
            }
            errMsg = string.Empty;
            return true;
        }
        #endregion

        #region ★ SetEnumDictionaryType:设置枚举字典对象中的子字典对象数据 ★ 未验证
        /// <summary>
        /// 设置枚举字典对象中的子字典对象数据
        /// </summary>
        /// <param name="type">描述字典字的类型</param>
        /// <param name="dict">枚举字典对象中的子字典对象</param>
        /// <param name="errMsg">错误信息</param>
        /// <returns>
        /// True,False 操作成功或失败
        /// </returns>
        private bool SetEnumDictionaryType(Type type, out IDictionary dict, out string errMsg)
        {
            errMsg = "SetEnumDictionaryType->";
            dict = null;
            Type kType = null;
            Type vType = null;
            try
            {
                // Two generic arguments are expected: key type, then value type.
                Type[] genArgs = type.GetGenericArguments();
                kType = genArgs[0];
                vType = genArgs[1];
                var dictType = typeof(Dictionary<,>).MakeGenericType(genArgs);
                IDictionary dictObj = (IDictionary)Activator.CreateInstance(dictType);
                #region //初始化字典对象
                Int16 cnt = 0;
                object retObj = null;
                object keyItem = null;
                object valueItem = null;
                // The layout is the Int16 count, then key and value alternating for each entry.
                // Example for Dictionary<string,int>: 2, "a", 1, "b", 2 yields {a:1, b:2}.
                if (!GetDataFromByte("DictCnt", cnt.GetType().Name, out retObj, out errMsg))
                    return false;
                cnt = Convert.ToInt16(retObj);
                for (int i = 0; i < cnt; i++)
                {
                    #region //处理Key
                    if (kType.IsValueType || kType == typeof(byte))
                    {//为值类型
                        if (!GetDataFromByte("Key", kType.Name, out retObj, out errMsg))
                            return false;
                        keyItem = retObj;
                    }
                    else if (kType == typeof(string))
                    {//字符串 需单独处理
                        if (!GetDataFromByte("Key", kType.Name, out retObj, out errMsg))
                            return false;
                        keyItem = retObj;
                    }
                    else if (kType.Name == typeof(Dictionary<,>).Name)
                    {//字典对象 递归调用上vType级函数
                        IDictionary d = null;
                        if (!SetEnumDictionaryType(kType, out d, out errMsg))
                            return false;
                        keyItem = d;
                    }
                    else if (kType.Name == typeof(List<>).Name)
                    {//列表对象
                        IList lcs = null;
                        if (!SetEnumListType(kType, out lcs, out errMsg))
                            return false;
                        keyItem = lcs;
                    }
                    else
                    {//这个分支仅当为Enum对象时做处理
                        // Unlike the value side below, every remaining key type comes here,
                        // including interfaces and arrays. SetEnumClassType then has to be able to
                        // construct it.
                        object rcls = null;
                        if (!SetEnumClassType(kType, out rcls, out errMsg))
                            return false;
                        keyItem = rcls;
                    }
                    #endregion
                    #region //处理Value
                    if (vType.IsValueType || vType == typeof(byte))
                    {//为值类型
                        if (!GetDataFromByte("Value", vType.Name, out retObj, out errMsg))
                            return false;
                        valueItem = retObj;
                    }
                    else if (vType == typeof(string))
                    {//字符串 需单独处理
                        if (!GetDataFromByte("Value", vType.Name, out retObj, out errMsg))
                            return false;
                        valueItem = retObj;
                    }
                    else if (vType.Name == typeof(Dictionary<,>).Name)
                    {//字典对象
                        IDictionary d = null;
                        if (!SetEnumDictionaryType(vType, out d, out errMsg))
                            return false;
                        valueItem = d;
                    }
                    else if (vType.Name == typeof(List<>).Name)
                    {//列表对象 列表由前面提到过可以递归存放列表 因此要递归调用相应的子函数
                        IList lcs = null;
                        if (!SetEnumListType(vType, out lcs, out errMsg))
                            return false;
                        valueItem = lcs;
                    }
                    //为类类型 接口不可建对象而枚举不在此分支中
                    else if (vType.IsClass && !vType.IsGenericType && !vType.IsEnum && !vType.IsArray)
                    {//这个分支仅当为Enum对象时做处理
                        object rcls = null;
                        if (!SetEnumClassType(vType, out rcls, out errMsg))
                            return false;
                        valueItem = rcls;
                    }
                    else
                    {
                        errMsg += vType.Name;
                        return false;
                    }
                    #endregion
                    // A duplicate key makes Add throw ArgumentException, and a null key throws
                    // ArgumentNullException. Either is caught, and the whole dictionary is
                    // discarded.
                    dictObj.Add(keyItem, valueItem);
                }
                #endregion
                // dict is assigned only on success, so it stays null whenever false is returned.
                dict = dictObj;
            }
            catch (Exception ex)
            {
                errMsg += ex.ToString();
                return false;
            }
            errMsg = string.Empty;
            return true;
        }
        #endregion

        #region ★ SetDictionaryType:设置字典类型数据 ★ 未验证
        /// <summary>
        /// 设置字典类型数据
        /// </summary>
        /// <param name="obj">对象</param>
        /// <param name="pi">属性</param>
        /// <param name="errMsg">错误信息</param>
        /// <returns>
        /// True,False 操作成功或失败
        /// </returns>
        private bool SetDictionaryType(object obj, PropertyInfo pi, out string errMsg)
        {
            errMsg = "SetDictionaryType->";
            try
            {
                // The property must already hold a non-null IDictionary; otherwise Clear throws
                // and the method returns false.
                IDictionary retObj = pi.GetValue(obj, null) as IDictionary;
                // Existing entries are removed first. If a later entry fails, the dictionary keeps
                // only the entries added so far.
                retObj.Clear();
                object dataItem = null;
                object keyItem = null;
                object valueItem = null;
                Type kType = null;
                Type vType = null;
                Int16 cnt = 0;
                // The key and value types come from the runtime type of the held dictionary, not
                // from the declared property type.
                Type[] genArgs = retObj.GetType().GetGenericArguments();
                kType = genArgs[0];
                vType = genArgs[1];
                //上面属性信息处理完毕 下面按类型进行相应的数据处理
                #region //处理字典成员
                if (!GetDataFromByte("DictCnt", cnt.GetType().Name, out dataItem, out errMsg))
                    return false;
                // This uses the same layout as SetEnumDictionaryType: an Int16 count, then key,
                // value, key, value. A count of 0 or less leaves the dictionary empty.
                cnt = Convert.ToInt16(dataItem);
                for (int i = 0; i < cnt; i++)
                {
                    #region ★ 处理Key
                    if (kType.IsValueType || kType == typeof(byte))
                    {//为值类型
                        if (!GetDataFromByte("Key", kType.Name, out dataItem, out errMsg))
                            return false;
                        keyItem = dataItem;
                    }
                    else if (kType == typeof(string))
                    {//字符串
                        if (!GetDataFromByte("Key", kType.Name, out dataItem, out errMsg))
                            return false;
                        keyItem = dataItem;
                    }
                    else if (kType.Name == typeof(Dictionary<,>).Name)
                    {//字典对象 递归调用
                        IDictionary d = null;
                        if (!SetEnumDictionaryType(kType, out d, out errMsg))
                            return false;
                        keyItem = d;
                    }
                    else if (kType.Name == typeof(List<>).Name)
                    {//列表对象 递归调用
                        IList lcs = null;
                        if (!SetEnumListType(kType, out lcs, out errMsg))
                            return false;
                        keyItem = lcs;
                    }
                    else if (kType.IsClass && !kType.IsGenericType && !kType.IsEnum && !kType.IsArray)
                    {//这种情况下需要递归构造
                        object rcls = null;
                        if (!SetEnumClassType(kType, out rcls, out errMsg))
                            return false;
                        keyItem = rcls;
                    }
                    else
                    {
                        errMsg += kType.Name;
                        return false;
                    }
                    #endregion
                    #region ★ 处理Value
                    if (vType.IsValueType || vType == typeof(byte))
                    {//为值类型
                        if (!GetDataFromByte("Value", vType.Name, out dataItem, out errMsg))
                            return false;
                        valueItem = dataItem;
                    }
                    else if (vType == typeof(string))
                    {//字符串
                        if (!GetDataFromByte("Value", vType.Name, out dataItem, out errMsg))
                            return false;
                        valueItem = dataItem;
                    }
                    else if (vType.Name == typeof(Dictionary<,>).Name)
                    {//字典类型 需要再递归处理vType(类型对象)
                        IDictionary d = null;
                        if (!SetEnumDictionaryType(vType, out d, out errMsg))
                            return false;
                        valueItem = d;
                    }
                    else if (vType.Name == typeof(List<>).Name)
                    {//列表类型 需要再递归处理vType(类型对象)
                        IList lcs = null;
                        if (!SetEnumListType(vType, out lcs, out errMsg))
                            return false;
                        valueItem = lcs;
                    }//这里没有把Enum类型放进去 因此Enum类型返回错误
                    else if (vType.IsClass && !vType.IsGenericType && !vType.IsEnum && !vType.IsArray)
                    {//这种情况下需要递归构造
                        object rcls = null;
                        if (!SetEnumClassType(vType, out rcls, out errMsg))
                            return false;
                        valueItem = rcls;
                    }
                    else
                    {
                        errMsg += vType.Name;
                        return false;
                    }
                    #endregion
                    // Duplicate or null keys throw here; the exception is caught below and the
                    // method returns false.
                    retObj.Add(keyItem, valueItem);
                }
                #endregion
            }
            catch (Exception ex)
            {
                errMsg += ex.ToString();
                return false;
            }
            errMsg = string.Empty;
            return true;
        }
        #endregion

        /// <summary>
        /// Types of the class properties that SetEnumClassType is inside of, outermost first.
        /// </summary>
        private List<Type> classPath = new List<Type>();

        #region ★ SetEnumClassType:设置Enum类属性 ★ 未验证
        /// <summary>
        /// 设置Enum类属性
        /// </summary>
        /// <param name="type">类型</param>
        /// <param name="rCls">Enum类</param>
        /// <param name="errMsg">错误信息</param>
        /// <returns>
        /// True,False 操作成功或失败
        /// </returns>
        private bool SetEnumClassType(Type type, out object rCls, out string errMsg)
        {
            // rCls stays null unless every property was read, so a caller never receives a
            // half-filled instance.
            rCls = null;
            errMsg = "SetEnumClassType->";
            string propName = string.Empty;
            object retObj = null;
            try
            {
                // The type needs a public parameterless constructor, or must be a value type;
                // otherwise the exception is caught and the method returns false.
                object cls = Activator.CreateInstance(type);
                Type retType = cls.GetType();
                // Properties are read in GetProperties order, as in ReadObj, and read-only scalar
                // and class properties consume no bytes.
                foreach (PropertyInfo pi in retType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {

                    if (pi.PropertyType.IsValueType || pi.PropertyType == typeof(byte))
                    {//为值类型
                        propName = pi.Name;
                        if (pi.GetSetMethod() != null)//可写
                        {
                            if (!GetDataFromByte(propName, pi.PropertyType.Name, out retObj, out errMsg))
                                return false;
                            pi.SetValue(cls, retObj, null);
                        }
                        continue;
                    }
                    else if (pi.PropertyType == typeof(string))
                    {//是字符串类型
                        propName = pi.Name;
                        // No null check is needed here, unlike ReadObj, because nothing is
                        // assigned before the setter test.
                        if (pi.GetSetMethod() != null)//可写属性才进行读取
                        {//如果此处读取数据出错 在程序执行前就需要把字符串清空 设置为string.Empty 这一大坑
                            if (!GetDataFromByte(propName, pi.PropertyType.Name, out retObj, out errMsg))
                                return false;
                            pi.SetValue(cls, retObj, null);
                        }
                        continue;
                    }
                    else if (pi.PropertyType.Name == typeof(Dictionary<,>).Name)
                    {//字典对象
                        // Dictionaries and lists are filled in place on the new instance, so its
                        // constructor must have created them; a null one makes the read fail.
                        if (!SetDictionaryType(cls, pi, out errMsg))
                            return false;
                        continue;
                    }
                    else if (pi.PropertyType.Name == typeof(List<>).Name)
                    {//列表对象
                        if (!SetListType(cls, pi, out errMsg))
                            return false;
                        continue;
                    }
                    //为类对象
                    else if (pi.PropertyType.IsClass && !pi.PropertyType.IsGenericType && !pi.PropertyType.IsArray && !pi.PropertyType.IsEnum)
                    {
                        object rcls = null;
                        if (pi.GetSetMethod() != null)
                        {
                            // A class type already being read further up, through a back reference
                            // or a property of its own type, would recurse without end: it is refused.
                            if (classPath.Contains(pi.PropertyType))
                            {
                                errMsg += pi.PropertyType.Name;
                                return false;
                            }
                            // Example: reading class A whose property P is of type A. The top call
                            // for A does not add A, so P is entered once with classPath [A].
                            // Inside it, P's type is found in the path and refused, so the read
                            // fails one level down.
                            classPath.Add(pi.PropertyType);
                            bool read = SetEnumClassType(pi.PropertyType, out rcls, out errMsg);
                            // The type is removed again even when the nested read failed, because
                            // SetEnumClassType catches its own exceptions. Two sibling properties
                            // of the same class type are therefore both allowed.
                            classPath.Remove(pi.PropertyType);
                            if (!read)
                                return false;
                            pi.SetValue(cls, rcls, null);
                        }
                        continue;
                    }
                    else
                    {//这里包含了数组,无法解析的类型 和 枚举类型 这3个判断仅用作调试信息输出用
                        errMsg += pi.PropertyType.Name;
                        return false;
                    }
                }
                // The new object is handed out only after every property has been read.
                rCls = cls;
            }
            catch (Exception ex)
            {
                errMsg += ex.ToString();
                return false;
            }
            errMsg = string.Empty;
            return true;
        }
        #endregion

        #region ★ SetClassType:设置类属性 ★ 未验证
        /// <summary>
        /// 设置类属性
        /// </summary>
        /// <param name="obj">对象</param>
        /// <param name="pi">属性</param>
        /// <param name="errMsg">错误信息</param>
        /// <returns>
        /// True,False 操作成功或失败
        /// </returns>
        private bool SetClassType(object obj, PropertyInfo pi, out string errMsg)
        {
            errMsg = "SetClassType->";
            object dataItem = null;
            try
            {
                Type objType = pi.PropertyType;
                IDictionary idict = pi.GetValue(obj, null) as IDictionary;
                // A new instance always replaces whatever the property held; the old object's
                // values are not reused.
                object child = Activator.CreateInstance(objType);
                foreach (PropertyInfo temPi in objType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Scalar and string properties are read exactly as in SetEnumClassType, and
                    // are skipped without reading when they have no setter.
                    if (temPi.PropertyType.IsValueType || temPi.PropertyType == typeof(byte))
                    {//为值类型
                        if (temPi.GetSetMethod() != null)//可写
                        {
                            if (!GetDataFromByte("Value", temPi.PropertyType.Name, out dataItem, out errMsg))
                                return false;
                            temPi.SetValue(child, dataItem, null);
                        }
                        continue;
                    }
                    else if (temPi.PropertyType == typeof(string))
                    {//是字符串类型
                        if (temPi.GetSetMethod() != null)//可写属性才进行读取
                        {//如果在非值类型的情况下 返回调用失败提示语 再检测第1级子属性可以判断是什么类型的错误
                            if (!GetDataFromByte("Value", temPi.PropertyType.Name, out dataItem, out errMsg))
                                return false;
                            temPi.SetValue(child, dataItem, null);
                        }
                        continue;
                    }
                    else if (temPi.PropertyType.Name == typeof(Dictionary<,>).Name)
                    {//字典对象
                        IDictionary dict = null;
                        // Collections are built new here and assigned with SetValue without a
                        // setter check, so a read-only dictionary or list property throws and
                        // fails the read.
                        if (!SetEnumDictionaryType(temPi.PropertyType, out dict, out errMsg))
                            return false;
                        temPi.SetValue(child, dict, null);
                        continue;
                    }
                    else if (temPi.PropertyType.Name == typeof(List<>).Name)
                    {//列表对象
                        IList lcs = null;
                        if (!SetEnumListType(temPi.PropertyType, out lcs, out errMsg))
                            return false;
                        temPi.SetValue(child, lcs, null);
                        continue;
                    }//为类对象
                    else if (temPi.PropertyType.IsClass && !temPi.PropertyType.IsGenericType && !temPi.PropertyType.IsEnum && !temPi.PropertyType.IsArray)
                    {
                        object rcls = null;
                        // Nested classes are built without a setter check and without adding to
                        // classPath. SetEnumClassType starts the cycle check one level below this
                        // class.
                        if (!SetEnumClassType(temPi.PropertyType, out rcls, out errMsg))
                            return false;
                        temPi.SetValue(child, rcls, null);
                        continue;
                    }
                    else
                    {//这里包含了数组,无法解析的类型 和 枚举类型 这3个判断仅用作调试信息输出用
                        errMsg += temPi.PropertyType.Name;
                        return false;
                    }
                }
                // The child is attached only after all its properties were read. On failure the
                // property keeps its old value, even though bytes were already consumed.
                pi.SetValue(obj, child, null);
            }
            catch (Exception ex)
            {
                errMsg += ex.ToString();
                return false;
            }
            errMsg = string.Empty;
            return true;
        }
        #endregion

        #region ★ GetDataFromByte:从二进制序列流中读取数据 ★
        /// <summary>
        /// 从二进制流中读取数据
        /// <remarks>具体子类中使用的是这个方法 由此派生而生成的数据解析器</remarks>
        /// </summary>
        /// <param name="obj">类型对应的值</param>
        /// <param name="name">对应的类型的对象名</param>
        /// <param name="retValue">需要读取的值</param>
        /// <param name="errMsg">错误信息</param>
        /// <returns>
        /// True,False 操作成功或失败
        /// </returns>
        private bool GetDataFromByte(string name, object obj, out object retValue, out string errMsg)
        {
            errMsg = "GetDataFromByte->";
            retValue = null;
            bool error = false;
            // obj is a type's short name, such as "Int32". It must be non-null, because ToString
            // runs before the try, so a null would throw out of this method instead of returning
            // false.
            string objStr = obj.ToString();
            try
            {
                // The branches compare exact names, so "Int32" calls ReadInt32 and "Decimal" calls
                // ReadDecimal. Names of other types, such as Char, SByte, enums or Nullable`1,
                // reach the error branch.
                if (objStr == "DateTime")//日期
                {
                    retValue = this.ReadDateTime();
                }
                else if (objStr == "Byte")
                {
                    retValue = this.ReadByte(ref error);
                }
                else if (objStr == "Boolean")
                {
                    retValue = this.ReadBoolean();
                }
                else if (objStr == "Int16")
                {
                    retValue = this.ReadInt16(ref error);
                }
                else if (objStr == "UInt16")
                {
                    retValue = this.ReadUInt16(ref error);
                }
                else if (objStr == "Int32")
                {
                    retValue = this.ReadInt32(ref error);
                }
                else if (objStr == "UInt32")
                {
                    retValue = this.ReadUInt32(ref error);
                }
                else if (objStr == "Int64")
                {
                    retValue = this.ReadInt64(ref error);
                }
                else if (objStr == "UInt64")
                {
                    retValue = this.ReadUInt64(ref error);
                }
                else if (objStr == "Single")//单精度浮点数
                {
                    // Single is read with the same method as Double and then narrowed, so a Single
                    // occupies a Double's form in the stream.
                    retValue = (float)this.ReadDouble(ref error);
                }
                else if (objStr == "Double")//双精度浮点数
                {
                    retValue = this.ReadDouble(ref error);
                }
                else if (objStr == "Decimal")
                {
                    retValue = this.ReadDecimal(ref error);
                }
                else if (objStr == "String")
                {
                    // This inner catch replaces errMsg with the bare exception text, without the
                    // method prefix.
                    try
                    {
                        retValue = this.ReadString();
                    }
                    catch (Exception ex)
                    {
                        errMsg = ex.ToString();
                        return false;
                    }

                }
                else
                {
                    errMsg = string.Format("未找到对应的数据类型:{0}", objStr);
                    return false;
                }
            }
            catch (Exception ex)
            {
                errMsg += ex.ToString();
                return false;
            }
            // Only the readers that take the error flag can set it; DateTime, Boolean and String
            // report failures by throwing instead.
            if (error)
            {
                errMsg = string.Format("读对应的数据类型:{0}的值失败", objStr);
                return false;
            }
            errMsg = string.Empty;
            return true;
        }
        #endregion

        #endregion
    }
}
